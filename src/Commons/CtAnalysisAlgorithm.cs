/*
 * Runs the Ct analysis over every assay used on the plate. It first builds a context from the
 * experiment and calibrates its fluorescence data. For each assay it sets that assay as the
 * context's current target, then runs S-curve fitting, Ct calculation, and standard-curve plus
 * concentration calculation, in that order. Execute commits the results through
 * AcceptAnalyzedResult, while ExecuteReturnContext hands back the uncommitted context for the
 * caller to inspect. Each step is virtual, so a subclass can replace one step and keep the others.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CtAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            var context = ExecuteReturnContext(exper);
            context.Logger.Info("Accept ct analyzed result.");
            context.AcceptAnalyzedResult();
            context.Logger.Info("Ct Analysis end.");
        }

        public CtAnalyzeAlgorithmContext ExecuteReturnContext(Experiment exper)
        {
            var context = CreateAnalyzeAlgorithmContext(exper);

            context.Logger.Info("Ct Analysis start.");
            // Every step reads context.CurrentTarget, so the target must be set before its steps
            // run.
            System.Action<Assay> executeTarget = assay =>
            {
                context.SetCurrentTarget(assay);
                ExecuteCurrentTarget(context);
            };

            var assays = exper.GetPlateUsedAssays();
            foreach (var assay in assays) executeTarget(assay);

            return context;
        }

        /// <summary>
        /// The order matters: the standard curve keeps only wells with a Ct of at least 1, so Ct
        /// must be computed first, and Ct is computed on data that fitting has already rewritten.
        /// </summary>
        protected virtual void ExecuteCurrentTarget(ICtAnalyzeAlgorithmContext context)
        {
            CalibrateCurrentTargetData(context);
            CalculateCurrentTargetCt(context);
            CalculateCurrentTargetConcentration(context);
        }

        /// <summary>
        /// 校准数据
        /// </summary>
        protected virtual void CalibrateCurrentTargetData(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("CalibrateData start.");

            context.Logger.Info("SCurveFittingAlg execute.");
            var sCurveFittingAlg = new SCurveFittingAlg();
            sCurveFittingAlg.Fitting(context);

            context.Logger.Info("CalibrateData end.");
        }

        /// <summary>
        /// 计算当前Target的Ct
        /// </summary>
        protected virtual void CalculateCurrentTargetCt(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("CalculateCt start.");
            var ctAlg = new Commons.CtCalcAlg();
            ctAlg.Calculate(context.CurrentTarget);
            context.Logger.Info("CalculateCt end.");
        }

        /// <summary>
        /// 计算当前Target的浓度
        /// </summary>
        protected virtual void CalculateCurrentTargetConcentration(ICtAnalyzeAlgorithmContext context)
        {
            context.Logger.Info("StandardCurveCalcAlg execute.");
            var standardCurveAlg = new Commons.StandardCurveCalcAlg();
            // The plate's well count lets the standard curve tell imported curve entries, indexed
            // at or beyond that count, from real wells.
            standardCurveAlg.Calculate(context.CurrentTarget, context.Exper.GetWellCount());

            context.Logger.Info("ConcentrationCalcAlg execute.");
            var concentrationAlg = new Commons.ConcentrationCalcAlg();
            concentrationAlg.Calculate(context.CurrentTarget);
        }

        protected virtual CtAnalyzeAlgorithmContext CreateAnalyzeAlgorithmContext(Experiment exper)
        {
            var context = new CtAnalyzeAlgorithmContext(exper);

            context.CalibrateFlrData(false);//计算过程需要对数据进行平滑，始终克隆数据
            return context;
        }
    }
}
