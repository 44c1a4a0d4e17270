using System.Collections.Generic;

namespace Qualero.LineGene.Models
{
    /// <summary>
    /// The instrument's calibration data and which corrections the analysis applies.
    /// </summary>
    public class Calibration
    {
        public bool CrosstalkEnabled { get; set; }

        public CrosstalkCalibration Crosstalk { get; set; } = new CrosstalkCalibration();

        public bool FlrProportionEnabled { get; set; }

        public FlrProportionCalibration FlrProportion { get; set; } = new FlrProportionCalibration();

        public GainCalibration Gain { get; set; } = new GainCalibration();

        /// <summary>
        /// The passive reference dye; empty when readings are not normalised.
        /// </summary>
        public string PassiveReferenceDyeName { get; set; }
    }

    public enum CalibrationDataType
    {
        All,
        Quantify,
        Melt,
    }

    public class CrosstalkCalibration
    {
        public List<DyeCoe> DyeCoes { get; set; } = new List<DyeCoe>();

        public ChannelGainCollection Gains { get; set; } = new ChannelGainCollection();
    }

    /// <summary>
    /// A pure dye's signal in every channel, measured at 60 °C and over a melt range; arrays are
    /// indexed by 0-based channel.
    /// </summary>
    public class DyeCoe
    {
        public string DyeName { get; set; }

        /// <summary>
        /// The gain each channel was measured at.
        /// </summary>
        public byte[] Gains { get; set; }

        /// <summary>
        /// Intensity per channel at 60 °C.
        /// </summary>
        public double[] Intensities { get; set; }

        /// <summary>
        /// Intensity per channel and whole °C from StartTemp.
        /// </summary>
        public double[][] MeltIntensities { get; set; }

        public int StartTemp { get; set; }

        public double GetMeltIntensity(int channelIndex, int temp)
        {
            return MeltIntensities[channelIndex][temp - StartTemp];
        }
    }

    public class ChannelGainCollection : List<ChannelGain>
    {
    }

    /// <summary>
    /// A channel's intensity at each gain level of its table.
    /// </summary>
    public class ChannelGain
    {
        /// <summary>
        /// 0-based.
        /// </summary>
        public int Channel { get; set; }

        public int MaxGain { get; set; }

        /// <summary>
        /// [g - 1] is the intensity at gain level g.
        /// </summary>
        public double[] Intensities { get; set; }
    }

    public class GainCalibration
    {
        /// <summary>
        /// The gain each channel was read at.
        /// </summary>
        public byte[] Gains { get; set; }
    }

    public class GainSetting
    {
        /// <summary>
        /// 0 leaves the crosstalk between channel indices 1 and 2 in place.
        /// </summary>
        public int CrosstalkFlag { get; set; }

        /// <summary>
        /// Intensity factor per gain step beyond a channel's gain table.
        /// </summary>
        public double GainZoom { get; set; }
    }

    public class FlrProportionCalibration
    {
        /// <summary>
        /// Volume proportion per well.
        /// </summary>
        public double[] Proportions { get; set; }
    }
}
