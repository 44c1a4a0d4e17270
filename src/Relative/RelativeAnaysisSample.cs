/*
 * Holds one sample's well results grouped per assay, with a flag marking the reference sample that
 * the other samples' RQ is computed against.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Relative
{
    public class RelativeAnaysisSample
    {
        /// <summary>
        /// 针对GOI 定量方案中的Hkg样本Id一组
        /// </summary>
        public string SampleId { get; private set; }
        /// <summary>
        /// 当前样品是否作为比较标准
        /// </summary>
        public bool IsStandardComparison { get; private set; }

        /// <summary>
        /// One entry per assay found in the sample. The goi or the housekeeping assays may be
        /// absent.
        /// </summary>
        public RelativeAssayData[] Datas { get; private set; }

        public RelativeAnaysisSample(string sampleId, RelativeAssayData[] datas, bool standardComparison)
        {
            SampleId = sampleId;
            Datas = datas;
            IsStandardComparison = standardComparison;
        }
    }
}
