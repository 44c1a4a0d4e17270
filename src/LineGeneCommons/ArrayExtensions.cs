namespace Qualero.LineGene.Commons
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// A new array holding the same elements.
        /// </summary>
        public static T[] DeepClone<T>(this T[] source)
        {
            return (T[])source.Clone();
        }
    }
}
