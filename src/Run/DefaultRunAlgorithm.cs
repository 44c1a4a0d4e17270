/*
 * Turns a channel's flat array of raw readings into one intensity per well. The array is cut into
 * blocks of AppConsts.RawFlrCount readings, and each block is reduced by a formula picked by
 * AppConsts.InstrumentVersion, or else by the overridable CalculateIntensity.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Run {
    public class DefaultRunAlgorithm :IRunAlgorithm {

        public virtual double[] Execute(RunChannelFlr channelFlr)
        {
            // Integer division, so trailing readings that don't fill a whole block are dropped.
            int wells = channelFlr.Flrs.Length / AppConsts.RawFlrCount;
            double[] result = new double[wells];
            double[] flrs = new double[AppConsts.RawFlrCount];

            for (int wellIndex = 0; wellIndex < wells; wellIndex++) {
                int rawPos = wellIndex * AppConsts.RawFlrCount;
                for (int i = 0; i < AppConsts.RawFlrCount; i++)
                    flrs[i] = channelFlr.Flrs[rawPos + i];

                // Example for NewLabAne: readings 3 and 2500 give (30000 + 2500) / 10 = 3250.
                if (AppConsts.InstrumentVersion == (int)InstrumentVersion.NewLabAne)
                    result[wellIndex] = (flrs[0] * 10000 + flrs[1])/10;
                else if(AppConsts.InstrumentVersion == (int) InstrumentVersion.RealTime) {
                    result[wellIndex] = flrs[0] * flrs[1] * flrs[2] / 1000;

                    // The fourth reading is used as an extra factor only when the channel holds
                    // exactly 16 wells.
                    if (wells == 16)
                        result[wellIndex] = result[wellIndex] * flrs[3] / 100;
                }
                else
                    result[wellIndex] = CalculateIntensity(flrs);
            }

            return result;
        }

        protected virtual double CalculateIntensity(double[] flrs) {

            // Sorts a copy, so the caller's block keeps its order; with six or fewer readings the
            // sum is 0.
            double[] sortedFlrs = flrs.ToArray();
            Array.Sort(sortedFlrs);

            //方法：去掉最小的6个值，然后求和，再除以5
            return sortedFlrs.Skip(6).ToArray().Sum() * 0.2;
        }

    }
}
