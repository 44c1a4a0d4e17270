/*
 * Holds the experiment being analysed together with a logger named "Analyze". Execute uses it for
 * the start and end log messages.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.HRM
{
    class HRMAnalyzeAlgorithmContext : IHRMAnalyzeAlgorithmContext
    {
        public ILogger Logger 
        {
            get
            {
                return _logger;
            }
        }

        public Experiment Experiment
        {
            get;
            private set;
        }

        private ILogger _logger = LogManager.Default.GetLogger("Analyze");

        public HRMAnalyzeAlgorithmContext(Experiment exper)
        {
            Experiment = exper;
        }
    }
}
