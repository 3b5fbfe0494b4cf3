/*
 * Dialog that lets the user pick one of three tone sensitivity levels. On save, it writes the
 * chosen index back into the caller's ToneConfig object.
 */
using System;
using System.Windows;

namespace CalvaVan
{
    /// <summary>
    /// Tone Sensitivity
    /// </summary>
    public partial class ToneSetupWindow : Window
    {
        private ToneConfig toneConfig;
        public class ToneConfig
        {
            public int Idx { get; set; }
        }

        public ToneSetupWindow(ToneConfig toneConfig)
        {
            InitializeComponent();

            // -1 means no level is set and becomes the middle level 1. Any other value is clamped
            // to 0..2, so 5 becomes 2 and -3 becomes 0.
            if (toneConfig.Idx == -1)
            {
                toneConfig.Idx = 1;
            }
            toneConfig.Idx = Math.Min(Math.Max(toneConfig.Idx, 0), 2);

            cbToneSensitivity.SelectedIndex = toneConfig.Idx;
            this.toneConfig = toneConfig;
        }

        private void btnToneSensitivitySave_Click(object sender, RoutedEventArgs e)
        {
            // The caller's object is changed in place. Closing any other way leaves the clamped
            // value in it.
            toneConfig.Idx = cbToneSensitivity.SelectedIndex;

            this.DialogResult = true;
        }
    }
}
