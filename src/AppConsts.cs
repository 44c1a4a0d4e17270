namespace Qualero.LineGene.Algorithms
{
    public enum InstrumentVersion
    {
        NewLabAne = 1,
        RealTime = 2,
    }

    public static class AppConsts
    {
        /// <summary>
        /// The instrument whose raw values are read; 0, neither NewLabAne nor RealTime, sums the
        /// largest readings.
        /// </summary>
        public static int InstrumentVersion = 0;

        /// <summary>
        /// Raw readings per well: 11, so that dropping the six smallest leaves the five whose sum
        /// times 0.2 is their mean.
        /// </summary>
        public static int RawFlrCount = 11;
    }

    public static class CalculateConfig
    {
        /// <summary>
        /// Least rise from the first to the last cycle of an amplifying well: 100.
        /// </summary>
        public static double FlrStartEndDiff = 100;

        /// <summary>
        /// Bounds of the automatic threshold: 100 (the noise rule's own floor) to 10000.
        /// </summary>
        public static double MinThreshold = 100;

        public static double MaxThreshold = 10000;
    }
}
