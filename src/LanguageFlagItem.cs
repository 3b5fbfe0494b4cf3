/*
 * Wraps a language id and exposes the matching flag picture. The picture is loaded from an
 * application resource whose path is built from that id.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace CalvaVan
{
    internal class LanguageFlagItem
    {
        private string languageId;

        public LanguageFlagItem(string languageId)
        {
            this.languageId = languageId;
        }

        public BitmapImage BitmapSource
        {
            get
            {
                // Any failure leaves this null, because every exception below is swallowed.
                // Failures include a missing resource, which makes streamInfo or its Stream
                // unusable, and an image that can't be decoded. Callers must accept a null
                // picture.
                BitmapImage bitmap = null;
                try
                {
                    // For id "de" the path becomes /images/flag_de.png.
                    Uri resource = new Uri(string.Format("/images/flag_{0}.png", languageId), UriKind.Relative);
                    StreamResourceInfo streamInfo = Application.GetResourceStream(resource);

                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // Decoded at EndInit, because the stream is closed right after.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = streamInfo.Stream;
                    bitmap.EndInit();
                    streamInfo.Stream.Close();
                }
                catch
                { }

                return bitmap;
            }
        }

        public string LanguageId
        {
            get { return languageId; }
        }
    }
}
