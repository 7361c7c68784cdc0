// Stand-in for WPFLocalizeExtension's LocalizeDictionary (the package is not served): it only
// holds the culture that App sets and that the Presentation's TextResolver reads.
using System;
using System.Globalization;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        private static readonly LocalizeDictionary instance = new LocalizeDictionary();

        private CultureInfo culture = CultureInfo.CurrentUICulture;

        public static LocalizeDictionary Instance
        {
            get { return instance; }
        }

        public CultureInfo Culture
        {
            get { return culture; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                culture = value;
            }
        }
    }
}
