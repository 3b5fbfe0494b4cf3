using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalvaVan
{
    public static class Translate
    {
        /// <summary>
        /// The text of key in the current language; "&lt;???&gt;" when the data has none, as
        /// LocalizedTextConverter shows.
        /// </summary>
        public static string GetValue(string key)
        {
            return C.Instance.LanguageDataProvider.TryGetValue(key, out string text) ? text : "<???>";
        }

        /// <summary>
        /// A one-way binding to the text of key that follows every change of C.LngId.
        /// </summary>
        public static BindingBase GetBindingValue(string key)
        {
            return new Binding(nameof(C.LanguageDataProvider))
            {
                Source = C.Instance,
                Mode = BindingMode.OneWay,
                Converter = new LocalizedTextConverter(key, null)
            };
        }

        /// <summary>
        /// Binds the text of every element in root's name scope whose name is a key of the data
        /// (a TextBlock's Text, a Window's Title, a button's or check box's Content when that is
        /// text or empty). App calls it when a window or user control loads.
        /// </summary>
        internal static void ApplyByName(FrameworkElement root)
        {
            if (!(NameScope.GetNameScope(root) is NameScope scope))
            {
                return;
            }
            Dictionary<string, string> texts = C.Instance.LanguageDataProvider;
            foreach (KeyValuePair<string, object> pair in scope)
            {
                if (!texts.ContainsKey(pair.Key))
                {
                    continue;
                }
                if (pair.Value is TextBlock textBlock)
                {
                    textBlock.SetBinding(TextBlock.TextProperty, GetBindingValue(pair.Key));
                }
                else if (pair.Value is Window window)
                {
                    window.SetBinding(Window.TitleProperty, GetBindingValue(pair.Key));
                }
                else if (pair.Value is ContentControl control && (control.Content == null || control.Content is string))
                {
                    control.SetBinding(ContentControl.ContentProperty, GetBindingValue(pair.Key));
                }
            }
        }
    }
}
