using System.Globalization;
using System.Resources;

namespace cer_component.strings
{
    /// <summary>
    /// The texts of Strings.resx in the current UI culture, looked up by key. Views bind to
    /// Instance with the key as index.
    /// </summary>
    public class TranslationSource
    {
        private readonly ResourceManager m_resources = new ResourceManager("cer_component.strings.Strings", typeof(TranslationSource).Assembly);

        public static TranslationSource Instance { get; } = new TranslationSource();

        public string this[string key]
        {
            get { return m_resources.GetString(key, CultureInfo.CurrentUICulture); }
        }
    }
}
