/*
 * Wraps two native routines from alg03.dll for relative quantification. CalculateSample flattens
 * the well values of one gene-of-interest assay and its housekeeping assays into a single double
 * array and passes it, with a packed RqSetting, to Calculate_sd. The native code fills a buffer
 * whose first two slots are read as mean and SD. CalculateRQ then hands two such buffers, one for
 * a sample and one for the reference sample, to the native CalculateRQ, which fills an RqResult of
 * seven doubles. Inputs and outputs are written to the debug log only when debug level is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons.Log;
using System.Runtime.InteropServices;

namespace Qualero.LineGene.Algorithms.Relative
{
    public static class Alg03RQ
    {
        static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sequential layout with Pack = 1 and I4 fields means the native side sees five
        /// consecutive 32-bit ints in declaration order, so reordering or retyping fields changes
        /// what it reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RqSetting
        {
            [MarshalAs(UnmanagedType.I4)]
            public int Alg;
            [MarshalAs(UnmanagedType.I4)]
            public int TubeKind;
            [MarshalAs(UnmanagedType.I4)]
            public int ErrBarKind;
            [MarshalAs(UnmanagedType.I4)]
            public int ConfidenceLevel;
            [MarshalAs(UnmanagedType.I4)]
            public int StandardDeviations;

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Alg={0},", Alg);
                builder.AppendFormat("TubeKind={0},", TubeKind);
                builder.AppendFormat("ErrBarKind={0},", ErrBarKind);
                builder.AppendFormat("ConfidenceLevel={0},", ConfidenceLevel);
                builder.AppendFormat("StandardDeviations={0},", StandardDeviations);
                return builder.ToString();
            }
        }

        /// <summary>
        /// The double arrays are marshalled as pointers to their elements. sampleLength is the
        /// element count of data, and result_sd is filled in place by the native code.
        /// </summary>
        [DllImport("alg03.dll", EntryPoint = "Calculate_sd")]
        static extern int _CalculateSample(ref RqSetting setting, double[] data, int sampleLength,
            double[] deltact_m,
            double[] eff,
            double[] result_sd);

        /// <summary>
        /// Wraps the raw Calculate_sd output buffer. Mean and SD are slots 0 and 1, and the whole
        /// array is later passed unchanged to CalculateRQ as either the sample or the reference
        /// input.
        /// </summary>
        public struct MiddleResult
        {
            public double[] Data;

            public double Mean { get { return Data[0]; } }
            public double SD { get { return Data[1]; } }
        }

        public static MiddleResult CalculateSample(RqSetting setting, RelativeAssayData goi, IEnumerable<RelativeAssayData> hkgs)
        {
            // Alg 1 is set for the delta-Ct algorithm, so Ct values are sent; any other value
            // sends concentrations.
            bool isDeltaCt= setting.Alg == 1;

            MiddleResult result = new MiddleResult();
            // The buffer is sized from the assay count and must be at least as large as the native
            // code writes. With two housekeeping assays it holds (1 + 2) * 3 + 11 = 20 doubles.
            result.Data = new double[(1 + hkgs.Count()) * 3 + 11];
            List<double> data = new List<double>();
            // Each assay is written as its well count followed by its values, and the housekeeping
            // count goes between the gene of interest and the first housekeeping assay. For
            // example, a goi with 3 wells and housekeeping assays with 2 and 3 wells give [3, g1,
            // g2, g3, 2, 2, h1, h2, 3, h1, h2, h3], which is 12 elements.
            data.Add(goi.WcResults.Length);
            if(isDeltaCt) data.AddRange(goi.WcResults.Select(x => x.Ct));
            else data.AddRange(goi.WcResults.Select(x => x.Concentration));
            data.Add(hkgs.Count());
            foreach (RelativeAssayData hkg in hkgs)
            {
                data.Add(hkg.WcResults.Length);
                if (isDeltaCt) data.AddRange(hkg.WcResults.Select(x => x.Ct));
                else data.AddRange(hkg.WcResults.Select(x => x.Concentration));
            }

            // The two null arguments are sent as null pointers. Only result.Data receives output.
            _CalculateSample(ref setting, data.ToArray(), data.Count(), null, null, result.Data);
            if (log.IsDebugEnabled)
            {
                log.Debug("↓↓↓Calculate_sd↓↓↓");
                log.Debug("DetectorName={0}, First goi well index={1}",
                    goi.Assay.Detector.Name, goi.WcResults[0].WellIndex);
                log.Debug("Setting=" + setting.ToString());
                log.Debug("input=" + string.Join(",", data.Select(x => Math.Round(x, 3))));
                log.Debug("result=" + string.Join(",", result.Data.Select(x => Math.Round(x, 3))));
                log.Debug("↑↑↑Calculate_sd↑↑↑");
            }
            return result;
        }

        /// <summary>
        /// Seven packed doubles whose order must match the struct the native CalculateRQ writes.
        /// ToString lists them in a different order, but only for logging.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RqResult
        {
            [MarshalAs(UnmanagedType.R8)]
            public double Mean;
            [MarshalAs(UnmanagedType.R8)]
            public double SD;
            [MarshalAs(UnmanagedType.R8)]
            public double SE;
            [MarshalAs(UnmanagedType.R8)]
            public double RQ;
            [MarshalAs(UnmanagedType.R8)]
            public double RQMin;
            [MarshalAs(UnmanagedType.R8)]
            public double RQMax;
            [MarshalAs(UnmanagedType.R8)]
            public double DeltaDeltaCt;

            override public string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("RQ={0},", RQ);
                builder.AppendFormat("RQMin={0},", RQMin);
                builder.AppendFormat("RQMax={0},", RQMax);
                builder.AppendFormat("Mean={0},", Mean);
                builder.AppendFormat("SD={0},", SD);
                builder.AppendFormat("SE={0},", SE);
                builder.AppendFormat("DeltaDeltaCt={0},", DeltaDeltaCt);
                return builder.ToString();
            }
        }

        [DllImport("alg03.dll", EntryPoint ="CalculateRQ")]
        static extern int _CalculateRQ(double[] unk, double[] cmp, ref RqResult result);

        /// <summary>
        /// unk and cmp are MiddleResult.Data buffers for a sample and the reference sample. The
        /// result starts zeroed, so any field the native code does not set reads 0.
        /// </summary>
        public static RqResult CalculateRQ(double[] unk, double[] cmp)
        {
            RqResult result = new RqResult();
            _CalculateRQ(unk, cmp, ref result);
            if (log.IsDebugEnabled)
            {
                log.Debug("↓↓↓" + nameof(_CalculateRQ) + "↓↓↓");
                log.Debug("unk=" + string.Join(",", unk.Select(x => Math.Round(x, 3))));
                log.Debug("cmp=" + string.Join(",", cmp.Select(x => Math.Round(x, 3))));
                log.Debug("result=" + result.ToString());
                log.Debug("↑↑↑" + nameof(_CalculateRQ) + "↑↑↑");
            }
            return result;
        }
    }
}
