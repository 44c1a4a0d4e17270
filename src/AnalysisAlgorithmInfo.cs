/*
 * Pairs a Ct algorithm's descriptor with a factory that takes that same descriptor and returns the
 * IAnalysisAlgorithm to run. Both are fixed at construction.
 */
using System;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    public class AnalysisAlgorithmInfo
    {
        public readonly CtAnalysisAlgInfo AlgInfo;
        public readonly Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> AlgorithmProvider;

        public AnalysisAlgorithmInfo(CtAnalysisAlgInfo algInfo, Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> algorithmProvider)
        {
            AlgInfo = algInfo;
            AlgorithmProvider = algorithmProvider;
        }
    }
}
