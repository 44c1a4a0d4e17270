using System.Drawing;
using Qualero.LineGene.Models;


namespace Qualero.LineGene.Algorithms.Snp {
    public class SnpAnalysisDetectorAlg {
        public void Execute(ISnpAnalyzedTarget target, Experiment exper) {
            if (target.SnpSetting.DataKind == SnpAnalysisDataKind.Ct) {
                ExecuteByCt(target, exper);
            }
            else if (target.SnpSetting.DataKind == SnpAnalysisDataKind.Fluorescence) {
                var alg = new FluorescenceSnpAnalysisAlg();
                alg.Execute(target);
            }
        }

        /// <summary>
        /// Calls genotypes from the two Ct values of each well against X and Y thresholds.
        /// </summary>
        private void ExecuteByCt(ISnpAnalyzedTarget target, Experiment exper) {
            int xAxis = 0, yAxis = 0, maxY = 0, analyAxisX = 0, analyAxisY = 0;

            //find max Y value
            foreach (var wd in target.SnpResult.WdResults) {
                if (wd.Data[1] > maxY)
                    maxY = System.Convert.ToInt32(wd.Data[1]);
            }

            ////设置阈值并获取站点数据

            int max_stagecycle = 0;
            // Only QPCR stages count toward the largest cycle count.
            foreach (var stage in exper.Program.Stages) {
                if (stage.CycleCount > max_stagecycle && stage.StageType == RunStageType.Pcr) {
                    max_stagecycle = stage.CycleCount;
                }
            }

            // Both thresholds at zero mean automatic mode: 32 for runs of 35 cycles or fewer,
            // otherwise three cycles before the end of the largest PCR stage, e.g. 40 gives 37.
            // The value judged by is the one written back, so later runs in fixed mode agree.
            if (target.SnpSetting.XCtThreshold == 0 
                    && target.SnpSetting.YCtThreshold == 0) {
                //当最大循环数大于35时，阈值取最大循环数前推3个周期
                if (max_stagecycle <= 35) {
                    {
                        target.SnpSetting.XCtThreshold = 32;
                        analyAxisX = 32;

                        target.SnpSetting.YCtThreshold = 32;
                        analyAxisY = 32;
                    }
                }
                else {
                    {
                        target.SnpSetting.XCtThreshold = max_stagecycle - 3;
                        analyAxisX = max_stagecycle - 3;

                        target.SnpSetting.YCtThreshold = max_stagecycle - 3;
                        analyAxisY = max_stagecycle - 3;
                    }
                }
            }//fixed-mode..
            else {
                analyAxisX = System.Convert.ToInt32(target.SnpSetting.XCtThreshold);
                analyAxisY = System.Convert.ToInt32(target.SnpSetting.YCtThreshold);
            }

            // A missing Ct is placed one cycle past the end of the largest PCR stage or above
            // the largest Y Ct, so it lands on the far side of its threshold.
            if (max_stagecycle > 32) {
                xAxis = max_stagecycle + 1;
                if (maxY > max_stagecycle)
                    yAxis = maxY + 1;
                else
                    yAxis = max_stagecycle + 1;
            }
            else {
                xAxis = 33;

                if (maxY > 32)
                    yAxis = maxY + 1;
                else
                    yAxis = 33;
            }

            // Manual wells are skipped only when manual calls are kept.
            foreach (var holeResult in target.SnpResult.WdResults) {              
                if (target.SnpSetting.IsKeepManualCalls) {
                    if (holeResult.IsManual) continue;
                }

                int wildCt = System.Convert.ToInt32(holeResult.Data[0]),
                     gCt = System.Convert.ToInt32(holeResult.Data[1]);

                Point mCt;

                // A Ct of zero means no amplification and is replaced by the axis limit for that
                // channel.
                if (wildCt == 0 && gCt == 0)
                    mCt = new Point(xAxis, yAxis);
                else if (wildCt == 0 && gCt != 0)
                    mCt = new Point(xAxis, gCt);
                else if (wildCt != 0 && gCt == 0)
                    mCt = new Point(wildCt, yAxis);
                else
                    mCt = new Point(wildCt, gCt);

                // The four quadrant tests do not overlap, so each well gets at most one call.
                if (mCt.X > analyAxisX && mCt.Y > analyAxisY)
                    holeResult.Genotype = SnpGenotype.Ignore;
                if (mCt.X <= analyAxisX && mCt.Y <= analyAxisY)
                    holeResult.Genotype = SnpGenotype.Gray;
                if (mCt.X < analyAxisX && mCt.Y >= analyAxisY) 
                    holeResult.Genotype = SnpGenotype.Mutation;
                if (mCt.X >= analyAxisX && mCt.Y < analyAxisY)
                    holeResult.Genotype = SnpGenotype.Wild;
            }
        }
    }
}
