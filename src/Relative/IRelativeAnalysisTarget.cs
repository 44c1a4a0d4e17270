using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Relative
{
    /// <summary>
    /// One target gene under relative quantification, with its samples.
    /// </summary>
    public interface IRelativeAnalysisTarget
    {
        Assay GoiAssay { get; }

        IEnumerable<RelativeAnaysisSample> AnaysisSamples { get; }

        RqAnalysisSetting RqSetting { get; }

        RqResult RqResult { get; }
    }
}
