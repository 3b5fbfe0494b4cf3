/*
 * Renders a 300 by 300 pixel QR code for an id link and shows it in imgQR. ZXing draws a
 * System.Drawing bitmap, which is saved as PNG into a memory stream and read back as a WPF
 * BitmapImage that the Image control can use as its Source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for QrCodeWindow.xaml
    /// </summary>
    public partial class QrCodeWindow : Window
    {
        /// <summary>
        /// The gid goes unescaped into the query string of the QR payload. OEM code 0x05 picks the
        /// sydelor scheme and every other code the aldebex scheme.
        /// </summary>
        public QrCodeWindow(string gid, int oemCode)
        {
            InitializeComponent();
            string qrValue;
            if (oemCode == 0x05)
            {
                qrValue = $"sydelor://?id={gid}";
            }
            else
            {
                qrValue = $"aldebex://?id={gid}";
            }
            ZXing.BarcodeWriter barcodeWriter = new ZXing.BarcodeWriter()
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions()
                {
                    Height = 300,
                    Width = 300,
                    Margin = 1
                }
            };
            using (var bitmap = barcodeWriter.Write(qrValue))
            using (var stream = new System.IO.MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // Save leaves the stream positioned at its end, so it is rewound before WPF reads
                // it.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                bi.StreamSource = stream;
                // OnLoad makes EndInit decode the whole image at once. Without it, the image would
                // read from the stream after the using block has disposed it.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.EndInit();

                imgQR.Source = bi;
            }
        }

        /// <summary>
        /// Closing the window reports false to ShowDialog, as nothing in this window sets a true
        /// result.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DialogResult = false;
        }
    }
}
