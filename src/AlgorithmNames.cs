/*
 * Holds the fixed string keys that name the available Ct calculation methods.
 */
namespace Qualero.LineGene.Algorithms
{
	/// <summary>
	/// 算法名称
	/// </summary>
	public static class AlgorithmNames
	{
		public struct Ct
		{
			public static readonly string Default = "Default";
			public static readonly string MaxSecondDerivative = "MaxSecondDerivative";
			public static readonly string Linreg = "Linreg";
		}
	}
}
