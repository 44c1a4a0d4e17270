/*
 * Runs melt analysis for a whole experiment. The context calibrates melt fluorescence once. Then
 * each used assay becomes the current target in turn and is analysed well by well. The collected
 * results are written back to the experiment. After that, peak counting runs on the stored
 * results, and it computes a threshold first when none has been set.
 */
using System;
using System.Linq;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Melt
{
    public class MeltAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Models.Experiment exper)
        {
            //创建分析上下文
            MeltAnalyzeAlgorithmContext analyzeContext = CreateAnalyzeAlgorithmContext(exper);

            analyzeContext.Logger.Info("Melt Analysis start.");

            //获取已使用的靶标及关联的孔
            Action<Assay> analyzeTargetFunc = (Assay assay) =>
                {
                    // SetCurrentTarget must come first, because it fills the wells and melt data
                    // that AnalyzeCurrentTarget reads.
                    analyzeContext.SetCurrentTarget(assay);
                    AnalyzeCurrentTarget(analyzeContext);
                };
            Assay[] assays = exper.Plate.GetUsedAssays();
            foreach (var assay in assays)
                analyzeTargetFunc(assay);
            
            //保存结果到实验数据中
            analyzeContext.Logger.Info("Accept melt analyzed result.");
            // This must precede peak counting, since the peak-count algorithm works on the
            // experiment's stored MeltResult.
            analyzeContext.AcceptAnalyzedResult();

            MeltPeakCountAlgorithm meltPeakCountAlg = new MeltPeakCountAlgorithm();
            //如果是首次融解分析，自动计算阈值
            if(exper.Analysis.Result.MeltResult.AssayResults.First().PeakThreshold==-1)
                meltPeakCountAlg.CalculateAutoPeakThreshold(exper);
            meltPeakCountAlg.Execute(exper);

            analyzeContext.Logger.Info("Melt Analysis end.");
        }

        protected virtual MeltAnalyzeAlgorithmContext CreateAnalyzeAlgorithmContext(Experiment exper)
        {
            //创建分析上下文
            MeltAnalyzeAlgorithmContext context = new MeltAnalyzeAlgorithmContext(exper);
            // Calibration runs before any target is set, because each target copies the calibrated
            // data when it is prepared.
            context.CalibrateFlrData();
            return context;
        }

        /// <summary>
        /// 分析当前具体某个靶标
        /// </summary>
        protected virtual void AnalyzeCurrentTarget(IMeltAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("MeltAnalysisAlgorithm execute.");

            #region 初始化融解结果
            // The result is attached before the per-target algorithm runs, because that algorithm
            // appends one well result per well to CurrentTarget.MeltResult.WcResults.
            var result = new MeltAssayResult(context.CurrentTarget.Assay.Detector.Name,
                context.CurrentTarget.ChannelIndex);
            context.CurrentTarget.MeltResult = result;
            #endregion

            
            MeltAnalysisAlgorithmForTarget alg = new MeltAnalysisAlgorithmForTarget();
            alg.Execute(context.CurrentTarget);
        }
    }
}
