/*
 * Binding converter that ignores the bound value and returns the text stored under a fixed name in
 * the shared language table. If the name is null or not in the table, it returns a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace CalvaVan
{
    internal class LocalizedTextConverter : IValueConverter
    {
        string name;
        object defaultValue;

        public LocalizedTextConverter(string name, object defaultValue)
        {
            this.name = name;
            this.defaultValue = defaultValue;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object text = null;

            // The table is fetched on each conversion, so a binding that is re-evaluated later
            // reads whatever texts the table then holds.
            Dictionary<string, string> texts = C.Instance.LanguageDataProvider;
            if (name != null && texts.ContainsKey(name))
            {
                text = texts[name];
            }
            else
            {
                text = "<???>";
            }

            return text;
        }

        /// <summary>
        /// One-way only: Binding.DoNothing leaves the binding source untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
