// Stands in for the platform's localized texts: a message source reads a plain key=value text
// file embedded in this assembly, named after its prefix (Qme.Web.Pages.txt). The stand-in has
// one language, so the culture is not used. A key that the file lacks comes back as the key.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ApplicationSuite.Base.Library
{
    public interface ISvMessageSourceBase
    {
        string GetById(string key);
    }

    public static class SvLocaleManager
    {
        public static ISvMessageSourceBase GetMessageSource(string prefix, CultureInfo cultureInfo)
        {
            var texts = new Dictionary<string, string>();
            using (var reader = new StreamReader(typeof(SvLocaleManager).Assembly.GetManifestResourceStream(prefix + "txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0) texts[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            return new MessageSource(texts);
        }

        private class MessageSource : ISvMessageSourceBase
        {
            private readonly Dictionary<string, string> _texts;

            public MessageSource(Dictionary<string, string> texts)
            {
                _texts = texts;
            }

            public string GetById(string key)
            {
                string text;
                return _texts.TryGetValue(key, out text) ? text : key;
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
