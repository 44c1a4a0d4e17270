using System.Resources;

namespace Qualero.LineGene.Algorithms
{
    public static class I18nHelper
    {
        private static readonly ResourceManager Messages = new ResourceManager(
            "Qualero.LineGene.Algorithms.Resources.Messages", typeof(I18nHelper).Assembly);

        /// <summary>
        /// The message of a key in Resources/Messages.resx, or null.
        /// </summary>
        public static string GetMessage(string key)
        {
            return Messages.GetString(key);
        }
    }
}
