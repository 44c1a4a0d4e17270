/*
 * Pairs one assay with that assay's well results within a single sample, as passed to the native
 * sample calculation.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Relative
{
    public class RelativeAssayData
    {
        public Assay Assay { get; private set; }

        public CtWcResult[] WcResults { get; private set; }

        public RelativeAssayData(Assay assay, CtWcResult[] wcResults)
        {
            Assay = assay;
            WcResults = wcResults;
        }
    }
}
