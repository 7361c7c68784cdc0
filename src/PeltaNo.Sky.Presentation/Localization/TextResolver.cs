using System;
using System.Globalization;
using System.Resources;

using WPFLocalizeExtension.Engine;

namespace PeltaNo.Sky.Presentation.Localization
{
    /// <summary>
    /// Looks texts up by key in this assembly's string table (Resources/Strings.resx), in the
    /// culture that App set on the LocalizeDictionary. Usable before the container exists.
    /// </summary>
    public static class TextResolver
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("PeltaNo.Sky.Presentation.Resources.Strings", typeof(TextResolver).Assembly);

        public static string AppName
        {
            get { return Get("AppName"); }
        }

        /// <summary>
        /// An empty key gives an empty text and an unknown key throws ArgumentException. Without
        /// args the text is returned as stored, so callers may format it themselves.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            CultureInfo culture = LocalizeDictionary.Instance.Culture;
            string text = resourceManager.GetString(key, culture);
            if (text == null)
            {
                throw new ArgumentException(string.Format("No text for key '{0}'", key), "key");
            }

            return args == null || args.Length == 0 ? text : string.Format(culture, text, args);
        }
    }
}
