/*
 * Computes how much of one dye's fluorescence appears in another channel, as the ratio of that
 * dye's reference intensities in the two channels at a rounded temperature, each scaled to a
 * target gain. DyeCrosstalkInfo picks or extrapolates the reference intensity. CrosstalkGains
 * supplies and caches the gain factor, read from a per-channel gain table up to MaxGain and
 * multiplied by GainSetting.GainZoom for each step beyond it.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;
using System.Drawing;
using System.Collections.Generic;
namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// Used to calc the cross coe for one dye on destchannel
    /// </summary>
    class DyeCrosstalkInfo
    {

        public readonly CrosstalkGains Gains;
        public readonly DyeCoe SrcCoe;
        public readonly int SrcChannelIndex;
        /// <summary>
        /// Passed to every GetGainZoom call, but factors already cached in Gains keep the value
        /// computed with the setting first used.
        /// </summary>
        public GainSetting GainSetting;

        //使用在领先模式下提速的情况，提高计算cross时的准确度
        private Dictionary<int, LinearLeastSquareMethodResult> _lows;
        private Dictionary<int, LinearLeastSquareMethodResult> _highs;


        public DyeCrosstalkInfo(DyeCoe srcCoe,int srcChannelIndex, CrosstalkGains gains, GainSetting gainSet)
        {
            SrcCoe = srcCoe;
            Gains = gains;
            SrcChannelIndex = srcChannelIndex;
            GainSetting = gainSet;
        }

        /// <summary>
        /// Scales an intensity in the source channel by destination over source reference, both at
        /// destGain. Example: references 1000 and 50 give 0.05, so 4000 becomes 200.
        /// </summary>
        public double GetCrosstalkIntensity(double gainScaleSrcIntensity, int destChannelIndex, byte destGain, double temp)
        {
            // Math.Round rounds half to even, so 60.5 gives 60 and selects the single-point
            // Intensities.
            int curr = (int)Math.Round(temp);
            double total_srcgain = GetIntensity(SrcChannelIndex, destGain, SrcCoe.Gains[SrcChannelIndex], curr);//raw intensity
            double total_destgain = GetIntensity(destChannelIndex, destGain, SrcCoe.Gains[destChannelIndex], curr);

            return gainScaleSrcIntensity * (total_destgain / total_srcgain);
        }

        /// <summary>
        /// The 0.01 floor keeps the ratio's divisor positive; the result is then scaled from
        /// oldGain to newGain.
        /// </summary>
        private double GetIntensity(int channelIndex,byte newGain, byte oldGain,int temp)
        {
            double it = _GetIntensity(channelIndex, temp);
            if (it < 0.01) it = 0.01;
            it *= Gains.GetGainZoom(channelIndex, newGain, oldGain, GainSetting);
            return it;
        }

        /// <summary>
        /// 获取指定增益下指定染料的串扰系数(校正矩阵系数)
        /// </summary>
        /// <param name="srcGain">原基因名所使用的增益</param>
        public double GetCrosstalkKvalue(int destChannelIndex, byte srcGain, byte destGain, double temp)
        {
            // Unlike GetCrosstalkIntensity, the source side is scaled to srcGain, so the ratio
            // also carries the gain difference between the channels.
            int curr = (int)Math.Round(temp);
            double total_srcgain = GetIntensity(SrcChannelIndex, srcGain, SrcCoe.Gains[SrcChannelIndex], curr);//raw intensity
            double total_destgain = GetIntensity(destChannelIndex, destGain, SrcCoe.Gains[destChannelIndex], curr);

            return total_destgain / total_srcgain;
        }


        /// <summary>
        /// Inside the melt table the value is read directly; outside, a line fitted to its first or
        /// last four points extrapolates. Example: StartTemp 65 with 30 points covers 65 to 94; 50
        /// uses the line through 65..68, 97 the line through 91..94. The range check uses channel
        /// 0's length.
        /// </summary>
        private double _GetIntensity(int channelIndex, int temp)
        {
            if (temp == 60) return SrcCoe.Intensities[channelIndex];
            if (temp >= SrcCoe.StartTemp && temp < SrcCoe.StartTemp + SrcCoe.MeltIntensities[0].Length) return SrcCoe.GetMeltIntensity(channelIndex, temp);
            //det less than startTemp
            if (temp < SrcCoe.StartTemp)
            {
                if(_lows == null) _lows = new Dictionary<int, LinearLeastSquareMethodResult>();
                if (!_lows.ContainsKey(channelIndex))
                {
                    var index = SrcCoe.StartTemp;
                    _lows.Add(channelIndex, LinearLeastSquareMethod.Fitting(SrcCoe.MeltIntensities[channelIndex].Take(4).Select(x => new PointF(index++, (float)x)).ToArray()));
                }
                return _lows[channelIndex].GetY(temp);
            }
            else
            {
                if (_highs == null) _highs = new Dictionary<int, LinearLeastSquareMethodResult>();
                if (!_highs.ContainsKey(channelIndex))
                {
                    var index = SrcCoe.StartTemp + SrcCoe.MeltIntensities[channelIndex].Length - 4;
                    _highs.Add(channelIndex, LinearLeastSquareMethod.Fitting(SrcCoe.MeltIntensities[channelIndex].Skip(SrcCoe.MeltIntensities[channelIndex].Length - 4).Select(x => new PointF(index++, (float)x)).ToArray()));
                }
                return _highs[channelIndex].GetY(temp);
            }
        }
    }
    class CrosstalkGains
    {
        private Dictionary<int, double> _gainZooms = new Dictionary<int, double>();

        public readonly ChannelGainCollection Gains;

        public CrosstalkGains(ChannelGainCollection gains)
        {
            Gains = gains;
        }

        /// <summary>
        /// Inside the table the factor is a ratio of table intensities, indexed gain-1. Example:
        /// MaxGain 5, values 800 at gain 3 and 2000 at gain 5, GainZoom 1.5, old 3, new 7: 2000/800
        /// = 2.5, o = 5, giving 2.5 × 1.5² = 5.625.
        /// </summary>
        public double GetGainZoom(int channelIndex, int newGain, int oldGain, GainSetting gainSetting)
        {
            // Byte-range gains pack without overlap: channel 2, new 5, old 3 gives 132355. The key
            // omits gainSetting.
            var key = (channelIndex << 16) + (newGain << 8) + oldGain;
            if (!_gainZooms.ContainsKey(key))
            {
                //以新增益为基准，如果新增益大于最大增益，则以最大增益为基准
                double val = 1;
                int o = oldGain;
                int n = newGain;

                var c = Gains.Where(x => x.Channel == channelIndex).FirstOrDefault();
                // With no table for the channel, val stays 1 and only GainZoom^(newGain - oldGain)
                // applies.
                if (c != null)
                {
                    if (newGain > c.MaxGain)
                    {
                        if (oldGain <= c.MaxGain) //原增益在增益表内（包括默认增益）,1,2,3。。。4，5，6
                        {
                            val = c.Intensities[c.MaxGain - 1] / c.Intensities[oldGain - 1];
                            o = c.MaxGain;
                        }
                    }
                    else
                    {
                        if (oldGain <= c.MaxGain)//1,2,3,4,..5
                        {
                            val = c.Intensities[newGain - 1] / c.Intensities[oldGain - 1];
                            o = n;
                        }
                        else//1,2,3,4,...5,.6
                        {
                            // Setting n to MaxGain makes the exponent below negative, dividing by
                            // GainZoom per step above the table.
                            val = c.Intensities[newGain - 1] / c.Intensities[c.MaxGain - 1];
                            n = c.MaxGain;
                        }
                    }
                }


                if (o != n)
                {
                    val *= Math.Pow(gainSetting.GainZoom, n - o);
                }
                _gainZooms.Add(key, val);
            }
            return _gainZooms[key];
        }
    }
}
