using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace CalvaVan
{
    /// <summary>
    /// The program's language: the ids that have data, the current id and its texts. Setting
    /// LngId tells bindings on Instance that LanguageDataProvider changed.
    /// </summary>
    public class C : INotifyPropertyChanged
    {
        private static readonly string[] lngIds = { "en", "de", "hu" };
        private static readonly Dictionary<string, Dictionary<string, string>> data =
            lngIds.ToDictionary(id => id, Load);
        private static string lngId = "en";

        public static C Instance { get; } = new C();

        public event PropertyChangedEventHandler PropertyChanged;

        public static string[] GetLanguageIds()
        {
            return (string[])lngIds.Clone();
        }

        /// <summary>
        /// The current language id. An id that is not in GetLanguageIds() is ignored and leaves
        /// the language unchanged.
        /// </summary>
        public static string LngId
        {
            get { return lngId; }
            set
            {
                if (Array.IndexOf(lngIds, value) < 0 || value == lngId)
                {
                    return;
                }
                lngId = value;
                Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(LanguageDataProvider)));
            }
        }

        /// <summary>
        /// The languages with their flag images, in the order of GetLanguageIds().
        /// </summary>
        internal static IEnumerable<LanguageFlagItem> Languages
        {
            get { return lngIds.Select(id => new LanguageFlagItem(id)); }
        }

        /// <summary>
        /// Key → text of the current language.
        /// </summary>
        public Dictionary<string, string> LanguageDataProvider
        {
            get { return data[lngId]; }
        }

        /// <summary>
        /// Reads the embedded resource lang.{id}.txt: UTF-8 lines "key=value".
        /// </summary>
        private static Dictionary<string, string> Load(string id)
        {
            var texts = new Dictionary<string, string>();
            using (Stream stream = typeof(C).Assembly.GetManifestResourceStream($"lang.{id}.txt"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        texts[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
            }
            return texts;
        }
    }
}
