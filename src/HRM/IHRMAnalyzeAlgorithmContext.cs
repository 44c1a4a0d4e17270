/*
 * An empty interface for an HRM analysis context; it declares no members.
 */
namespace Qualero.LineGene.Algorithms.HRM
{
    public interface IHRMAnalyzeAlgorithmContext
    {
    }
}
