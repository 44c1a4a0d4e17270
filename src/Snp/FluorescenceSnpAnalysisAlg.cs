/*
 * Calls SNP genotypes from a pair of dye intensities per well. Every well is reset to None first.
 * Analysis stops there if the cycle is too early, or if either dye has no well above the start
 * level. Wells dim in both dyes become Ignore, and the rest are classified by the slope of their
 * (A, B) point against angle bands scaled to the brightest values.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Snp {
    internal class FluorescenceSnpAnalysisAlg {
        public void Execute(ISnpAnalyzedTarget target) {

            foreach (var wd in target.SnpResult.WdResults) {
                wd.Genotype = SnpGenotype.None;
            }

            // Before cycle 5, every well stays None.
            if (target.SnpSetting.CycleIndex < Settings.MinCycle) return;

            // Each dye needs at least one well above 300, or every well stays None.
            if (target.SnpResult.WdResults.Any(x => x.Data[0] > Settings.StartAnalysisFluorescence) == false
                     || target.SnpResult.WdResults.Any(x => x.Data[1] > Settings.StartAnalysisFluorescence) == false)
                return;

            //select analysis pool..
            var analyzeHoles = target.SnpResult.WdResults.
                Where(x => x.Data[0] > Settings.MinFluorescence || x.Data[1] > Settings.MinFluorescence).ToArray();

            foreach (var result in target.SnpResult.WdResults) {
                // Compared by reference, so only the exact objects in the pool escape Ignore.
                if (analyzeHoles.Any(x => x == result) == false) result.Genotype = SnpGenotype.Ignore;
            }

            Execute(analyzeHoles);
        }

        private void Execute(SnpWdResult[] results) {
            double maxX = results.Max(x => x.Data[0]);
            double maxY = results.Max(y => y.Data[1]);

            //analysis standard..
            //correct scatter angle
            double grayAngle = Settings.HomozygoteAngle +
                ((90 - Settings.HomozygoteAngle * 2 - Settings.HeterozygoteAngle) / 2);
            // With the default angles 22 and 30, the gray band runs from 22 + (90 − 44 − 30) / 2 =
            // 30° to 60°, and the homozygote cut lines sit at 22° and 68°.
            double tanX1 = Math.Tan(Settings.HomozygoteAngle * Math.PI / 180.0);
            double tanX2 = Math.Tan((90.0 - Settings.HomozygoteAngle) * Math.PI / 180.0);
            double tanX3 = Math.Tan(grayAngle * Math.PI / 180.0);
            double tanX4 = Math.Tan((grayAngle + Settings.HeterozygoteAngle) * Math.PI / 180.0);

            // Each maximum is floored at 1000 before the ratio is taken; e.g. maxY 4000 and maxX
            // 2000 doubles every cut-line tangent.
            double analysisValue = Math.Max(1000, maxY) / Math.Max(1000, maxX);

            tanX1 *= analysisValue;
            tanX2 *= analysisValue;
            tanX3 *= analysisValue;
            tanX4 *= analysisValue;

            foreach (var item in results) {
                // A pool well below 150 in dye A must be above 150 in dye B, and is called Wild.
                if (item.Data[0] < Settings.MinFluorescence) {
                    item.Genotype = SnpGenotype.Wild;
                    continue;
                }

                if (item.Data[1] < Settings.MinFluorescence) {
                    item.Genotype = SnpGenotype.Mutation;
                    continue;
                }

                // Data[0] is at least 150 here, so the division is safe; ratios falling between
                // the homozygote and gray bands keep None.
                var value = item.Data[1] / item.Data[0];
                if (value < tanX1)
                    item.Genotype = SnpGenotype.Mutation;
                else if (value > tanX2)
                    item.Genotype = SnpGenotype.Wild;
                else if (value > tanX3 && value < tanX4) item.Genotype = SnpGenotype.Gray;
            }
        }

        /// <summary>
        /// Fixed thresholds: angles in degrees, minimum cycle index, and fluorescence levels.
        /// </summary>
        public struct Settings {
            public static readonly double HomozygoteAngle = 22;
            public static readonly double HeterozygoteAngle = 30;
            public static readonly int MinCycle = 5;
            public static readonly int MinFluorescence = 150;
            public static readonly int StartAnalysisFluorescence = 300;
        }
    }
}
