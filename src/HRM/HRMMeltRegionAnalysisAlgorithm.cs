/*
 * Sets the pre-melt and post-melt regions of an HRM assay setting from an experiment's melt-stage
 * readings and melt-peak results. MeltRegionAnalysis looks at each well result of the setting's
 * channel and detector and finds where its derivative flattens left of its lowest peak and right
 * of its highest. It takes the outermost of these temperatures over all wells and places a window
 * of readings around each edge when the window fits. Bounds of zero, written by InitRegion, mark
 * that no region was found. CheckRegion runs last and replaces a region that reaches outside the
 * first well result's detection range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms.Commons;

namespace Qualero.LineGene.Algorithms.HRM
{
    internal class HRMMeltRegionAnalysisAlgorithm
    {
        /// <summary>
        /// The largest derivative divided by this gives the starting left-edge threshold.
        /// </summary>
        private const int DVISION_CONST = 5000;
        /// <summary>
        /// Number of consecutive flat derivative steps that marks a peak edge. The right-edge scan
        /// also stops this many readings before the end.
        /// </summary>
        private const int CHANGE_COUNT_CONST = 7;
        private const int ROUND_COUNT = 3;

        //动态调整
        private const int REGION_ADJUST_START = -5;
        /// <summary>
        /// Offsets around an edge reading: each window runs from 5 readings before it to 5 after,
        /// 11 readings in all.
        /// </summary>
        private const int REGION_ADJUST_END = 5;

        /// <summary>
        /// The zeros written here are read by the overlap test at the end of MeltRegionAnalysis and
        /// by CheckRegion.
        /// </summary>
        private static void InitRegion( HRMAssayAnalysisSetting has )
        {
            has.PreMeltStart = 0;
            has.PreMeltStop = 0;
            has.PostMeltStart = 0;
            has.PostMeltStop = 0;
        }

        /// <summary>
        /// Results are written into has. Each early return leaves all four bounds at zero and skips
        /// CheckRegion.
        /// </summary>
        public static void MeltRegionAnalysis( HRMAssayAnalysisSetting has, Experiment exper )
        {
            //解链数据
            List<RawFlrData> meltRawData;
            int meltStageIndex = -1;
            // Only the first stage of type Melting is used. Its position in the stage list selects
            // raw readings by StageIndex, and the readings keep the order of exper.RawData.
            RunStage meltStage = exper.Program.Stages.Where( stage => stage.StageType == RunStageType.Melting )
                .FirstOrDefault();
            if ( meltStage != null )
            {
                meltStageIndex = exper.Program.Stages.IndexOf( meltStage );
                if ( meltStageIndex < 0 )
                {
                    HRMMeltRegionAnalysisAlgorithm.InitRegion( has );
                    return;
                }
                else
                {
                    IEnumerable<RawFlrData> rawFlrDatas = exper.RawData.Where( rawFlrData => rawFlrData.StageIndex == meltStageIndex );
                    meltRawData = rawFlrDatas.ToList();
                }
            }
            else
            {
                HRMMeltRegionAnalysisAlgorithm.InitRegion( has );
                return;
            }

            //判断实验数据是否合法
            if ( !( meltRawData.Count() > 0 && meltRawData.ElementAt( 0 ).Intensities.Count() > 0 && meltRawData.ElementAt( 0 ).Intensities[0].Count() > 0 ) )
            {
                HRMMeltRegionAnalysisAlgorithm.InitRegion( has );
                return;
            }

            MeltResult meltResult = exper.Analysis.Result.MeltResult;
            List<double> minTm = new List<double>();
            List<double> maxTm = new List<double>();
            for ( int assayIndex = 0; assayIndex < meltResult.AssayResults.Count; assayIndex++ )
            {
                if ( has.ChannelIndex == meltResult.AssayResults[assayIndex].ChannelIndex &&
                    has.DetectorName == meltResult.AssayResults[assayIndex].DetectorName )
                {
                    for ( int wcResultIndex = 0; wcResultIndex < meltResult.AssayResults[assayIndex].WcResults.Count; wcResultIndex++ )
                    {
                        double peakBeginTemp = 0;
                        double peakEndTemp = 0;
                        // One valid peak gives equal begin and end temperatures, and several give
                        // the lowest and highest peak temperatures. With none, both stay 0 and the
                        // well is skipped below.
                        if ( meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].ValidPeakCount == 1 )
                        {
                            peakBeginTemp = meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Peaks[0].Temp;
                            peakEndTemp = meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Peaks[0].Temp;
                        }
                        else
                        {
                            double[] temps = new double[meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].ValidPeakCount];
                            for ( int peaksIndex = 0; peaksIndex < meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].ValidPeakCount; peaksIndex++ )
                            {
                                temps[peaksIndex] = meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Peaks[peaksIndex].Temp;
                            }
                            if ( temps.Count() != 0 )
                            {
                                peakBeginTemp = temps.Min();
                                peakEndTemp = temps.Max(); 
                            }
                        }

                        // The threshold is multiplied by 10 until it reaches 1. A maximum of 2000
                        // gives 0.4 and then 4, and one of 50000 gives 10 unchanged. A value below
                        // 1e-8, including a zero or negative maximum, is set straight to 1.
                        double leftEdgeThreshold = meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Derivatives.Max() / HRMMeltRegionAnalysisAlgorithm.DVISION_CONST;
                        while ( leftEdgeThreshold < 1 )
                        {
                            if ( leftEdgeThreshold < 0.00000001 )
                            {
                                leftEdgeThreshold = 1;
                            }
                            else
                            {
                                leftEdgeThreshold *= 10;
                            } 
                        }
                        double rightEdgeThreshold = leftEdgeThreshold / 2.0;
                        if ( peakBeginTemp != 0 )
                        {
                            // Each pair of neighbouring readings whose temperatures bracket a peak
                            // temperature starts an edge search. A temperature equal to a
                            // reading's temperature matches two pairs, so both start one.
                            for ( int dataIndex = 0; dataIndex < meltRawData.Count - 1; dataIndex++ )
                            {
                                if ( peakBeginTemp >= meltRawData[dataIndex].Temp && peakBeginTemp <= meltRawData[dataIndex + 1].Temp )
                                {
                                    int changeCount = 0;
                                    // Walks down from the peak using the same index for
                                    // derivatives and readings. A step is flat when the derivative
                                    // rises by less than the threshold toward the peak, and any
                                    // steeper step resets the count. The seventh flat step in a
                                    // row records that reading's temperature: flat steps at
                                    // readings d-4 to d-10 record reading d-10. Without such a
                                    // run, the well adds no left edge.
                                    for ( int resultIndex = dataIndex; resultIndex > 0; resultIndex-- )
                                    {
                                        if ( meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Derivatives[resultIndex] - meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Derivatives[resultIndex - 1] < leftEdgeThreshold )
                                        {
                                            changeCount++;
                                            if ( changeCount >= HRMMeltRegionAnalysisAlgorithm.CHANGE_COUNT_CONST )
                                            {
                                                minTm.Add( meltRawData[resultIndex].Temp );
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            changeCount = 0;
                                            continue;
                                        }
                                    }
                                }
                                if ( peakEndTemp >= meltRawData[dataIndex].Temp && peakEndTemp <= meltRawData[dataIndex + 1].Temp )
                                {
                                    int changeCount = 0;
                                    // Walks up from the peak with the mirrored test, derivative r
                                    // minus derivative r+1 below half the left threshold. Stopping
                                    // 7 readings before the end keeps r+1 inside the readings.
                                    for ( int resultIndex = dataIndex; resultIndex < meltRawData.Count - HRMMeltRegionAnalysisAlgorithm.CHANGE_COUNT_CONST; resultIndex++ )
                                    {
                                        if ( meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Derivatives[resultIndex] - meltResult.AssayResults[assayIndex].WcResults[wcResultIndex].Derivatives[resultIndex + 1] < rightEdgeThreshold )
                                        {
                                            changeCount++;
                                            if ( changeCount >= HRMMeltRegionAnalysisAlgorithm.CHANGE_COUNT_CONST )
                                            {
                                                maxTm.Add( meltRawData[resultIndex].Temp );
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            changeCount = 0;
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The defaults 65 and 100 apply when no well produced an edge. Otherwise the lowest
            // left edge and the highest right edge are used.
            double LeftPeakTemp = 65;
            double RightPeakTemp = 100;
            if ( minTm.Count() > 0 )
            {
                LeftPeakTemp = minTm.Min();
            }
            if ( maxTm.Count() > 0 )
            {
                RightPeakTemp = maxTm.Max();
            }

            int idxpre = 0;
            int idxpst = meltRawData.Count() - 1;
            // rightEdgeReadings holds the reading whose interval contains the right edge
            // (post-melt), and leftEdgeReadings the one containing the left edge (pre-melt).
            var rightEdgeReadings = meltRawData.Where( ( raw, index ) =>
            {
                if ( index + 1 >= meltRawData.Count() )
                {
                    return false;
                }
                if ( meltRawData[index].Temp <= RightPeakTemp && meltRawData[index + 1].Temp >= RightPeakTemp )
                {
                    return true;
                }
                return false;
            } );
            var leftEdgeReadings = meltRawData.Where( ( raw, index ) =>
            {
                if ( index + 1 >= meltRawData.Count() )
                {
                    return false;
                }
                if ( meltRawData[index].Temp <= LeftPeakTemp && meltRawData[index + 1].Temp >= LeftPeakTemp )
                {
                    return true;
                }
                return false;
            } );
            // Each edge maps to the first reading whose interval brackets it. Without one, idxpre
            // stays 0 and idxpst stays the last index, and neither window below fits.
            if ( leftEdgeReadings.Count() > 0 )
            {
                idxpre = meltRawData.IndexOf(leftEdgeReadings.FirstOrDefault());
            }
            if ( rightEdgeReadings.Count() > 0 )
            {
                idxpst = meltRawData.IndexOf(rightEdgeReadings.FirstOrDefault());
            }

           
            // The window needs 5 readings on each side of idxpre; idxpre 20 gives readings 15 to
            // 25. If it does not fit, the setting keeps the bounds it already had.
            if(idxpre>=0 && idxpre+HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_START>=0 && 
                 !(idxpre+HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_END > meltRawData.Count()-1 ))
            {  
                has.PreMeltStart = Math.Round( meltRawData[idxpre + HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_START].Temp, ROUND_COUNT );
                has.PreMeltStop = Math.Round( meltRawData[idxpre + HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_END].Temp, ROUND_COUNT );
            }
           
            // The post-melt window is placed the same way, from 5 readings before idxpst to 5
            // after it.
            if ( idxpst >= 0 && idxpst - HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_END >= 0 &&
                 !( idxpst - HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_START > meltRawData.Count() - 1 ) )
            {
                has.PostMeltStart = Math.Round( meltRawData[idxpst - HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_END].Temp, ROUND_COUNT );
                has.PostMeltStop = Math.Round( meltRawData[idxpst - HRMMeltRegionAnalysisAlgorithm.REGION_ADJUST_START].Temp, ROUND_COUNT );
            }

            // Overlapping or touching windows, including both still at zero, reset the region to
            // zeros. CheckRegion replaces those zeros when the first well result's start
            // temperature is above zero.
            if ( has.PreMeltStop >= has.PostMeltStart )
            {
                HRMMeltRegionAnalysisAlgorithm.InitRegion( has );
            }

            //如果数据小于检测范围取检测范围开头结尾15个温度差范围
            CheckRegion( has, exper );
        }

        /// <summary>
        /// Uses the StartTemp and EndTemp of the first well result of the first assay result,
        /// whatever channel the setting names. A region starting below or ending above that range
        /// is rebuilt from fifteenths of it, without rounding. A range of 60 to 90 gives steps of
        /// 2, so pre-melt becomes 66 to 68 and post-melt 82 to 84.
        /// </summary>
        public static void CheckRegion( HRMAssayAnalysisSetting has, Experiment exper )
        {
            MeltResult meltResult = exper.Analysis.Result.MeltResult;
            if ( meltResult != null && meltResult.AssayResults.Count > 0 )
            {
                double StartTemp = meltResult.AssayResults[0].WcResults[0].StartTemp;
                double EndTemp = meltResult.AssayResults[0].WcResults[0].EndTemp;
                if ( has.PreMeltStart < StartTemp || has.PostMeltStop > EndTemp )
                {
                    double detectLen = EndTemp - StartTemp;
                    double detectSec = detectLen / 15;
                    has.PreMeltStart = StartTemp + detectSec * 3;
                    has.PreMeltStop = StartTemp + detectSec * 4;
                    has.PostMeltStart = StartTemp + detectSec * 11;
                    has.PostMeltStop = StartTemp + detectSec * 12; 
                
                }
            }
        }
    }
}
