/*
 * Per-assay working data for a melt analysis. It holds the assay and its channel, the wells that
 * use the assay, and the melt settings, calibrated data and result. MeltAnalyzeAlgorithmContext
 * fills it in, and the per-target algorithm reads it.
 */
using System.Collections.ObjectModel;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Melt
{
    public class MeltAnalyzedTarget : IMeltAnalyzedTarget
    {
        #region IAnalyzedTarget 成员

        /// <summary>
        /// 靶标信息
        /// </summary>
        public Assay Assay
        {
            get;
            private set;
        }

        public Detector Detector
        {
            get
            {
                // Returns null instead of throwing when no assay is set.
                if (this.Assay == null)
                    return null;
                else
                    return this.Assay.Detector;
            }
        }

        public byte ChannelIndex
        {
            // Unlike Detector, this reads Assay directly, so it needs Assay to be non-null.
            get { return this.Assay.ChannelIndex; }
        }
        
        /// <summary>
        /// 相关孔
        /// </summary>
        public Collection<AnalyzedWell> Wells
        {
            get;
            private set;
        }

        #endregion

        /// <summary>
        /// CT分析参数
        /// </summary>
        public CtAssayAnalysisSetting CtSetting
        {
            get;
            set;
        }

        /// <summary>
        /// 日志记录器
        /// </summary>
        public ILogger Logger
        {
            get;
            set;
        }

        /// <summary>
        /// 实验类型
        /// </summary>
        public ExperimentType ExperimentType
        {
            get;
            private set;
        }

        public MeltAnalyzedTarget(Assay assay, ExperimentType experimentType)
        {
            Assay = assay;
            // Wells starts empty; the context adds one AnalyzedWell per matching plate well when
            // it prepares the target.
            Wells = new Collection<AnalyzedWell>();
            ExperimentType = experimentType;
        }

        public MeltAnalysisSetting MeltSetting
        {
            get;
            set;
        }

        public RawFlrData[] MeltData
        {
            get;
            set;
        }

        /// <summary>
        /// Null until the analysis attaches a MeltAssayResult; the context skips null results when
        /// it accepts them.
        /// </summary>
        public MeltAssayResult MeltResult
        {
            get;
            set;
        }
    }
}
