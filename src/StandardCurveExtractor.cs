/*
 * Builds import data for standard curves from a quantified experiment. The Ct analysis is rerun to
 * get its context. Each analyzed target then yields an assay record, with one curve item per
 * standard well that has a positive Ct and a known concentration.
 */
using System.Collections.Generic;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;
using System.Linq;

namespace Qualero.LineGene.Algorithms {
    /// <summary>
    /// 标准曲线提取类
    /// </summary>
    public class StandardCurveExtractor {

        /// <summary>
        /// 从AnalyzedExperiment中提取 导入标准曲线检测中所需要的数据
        /// </summary>
        /// <param name="exper">完成定量的 实验实例</param>
        /// <returns>每个检测目标的标准曲线数据集合</returns>
        public IEnumerable<ImportedStdCurveAssay> Extract(Experiment exper) {
            // Returns null, not an empty list, when there is no quantification result.
            if (exper.HasQuanResult() == false) return null;
            var context =
                new CtAnalysisAlgorithm().ExecuteReturnContext(exper);
            var analyzedTargets = context.GetAllAnalyzedTargets();

            var result = new List<ImportedStdCurveAssay>();

            //extract all targets include inner-parameter targets 
            short assayId = 0;
            foreach (var target in analyzedTargets) {
                // Assay ids count up from 1 in target order.
                var standards = new ImportedStdCurveAssay {
                    AssayId = ++assayId,
                    DetectorName = target.Detector.Name,
                    DyeName = target.Assay.DyeName,
                    AssayName = target.Assay.Name
                };

                // Added even when no standard well qualifies, leaving Curves empty.
                result.Add(standards);
                var stdCurveResult = target.StdCurveResult;
                var wells = target.Wells.Where(x => x.Ct > 0 && x.TaskType == AssayTaskType.Standard && x.KnownConcentration > 0).ToArray();
                foreach (var well in wells) {
                    // The baseline bounds are narrowed to short below.
                    var baseline = target.CtSetting.WellSettings.Find(well.WellIndex);
                    // Intensities below 0.01 are raised to 0.01, e.g. −0.3 becomes 0.01; the
                    // gradient is coefficient 6 of the well's fitted curve.
                    standards.Curves.Add(new ImportedStdCurveItem {
                        Concentration = well.KnownConcentration,
                        Intensities = context.GetCalibratedIntensities(target.ChannelIndex, well.WellIndex).
                                Select(x => x < 0.01 ? 0.01 : x).ToArray(),
                        BaselineStart = (short)baseline.BaselineStart,
                        BaselineEnd = (short)baseline.BaselineEnd,
                        BaselineGradient = well.FittedCurve.Coefficients[6]
                    });
                }
            }

            return result;
        }

    }
}
