/*
 * Shows a 7-day by 24-hour grid of toggle buttons for a weekly time matrix stored as a hex string.
 * Each day takes 3 bytes, one bit per hour with the highest bit first, so the whole matrix is 21
 * bytes. The constructor decodes the string into button states. It keeps the buttons in a list in
 * the same order the Save handler reads them back to re-encode them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for TimeMatrixWindow.xaml
    /// </summary>
    public partial class TimeMatrixWindow : Window
    {
        public class TimeMatrixConfig
        {
            public string Times { get; set; }
        }

        TimeMatrixConfig timeMatrixConfig;
        /// <summary>
        /// Ordered hour first, so the button for hour h and day d sits at index h * 7 + d.
        /// </summary>
        List<System.Windows.Controls.Primitives.ToggleButton> toggleButtons = new List<System.Windows.Controls.Primitives.ToggleButton>();
        public TimeMatrixWindow(TimeMatrixConfig timeMatrixConfig)
        {
            InitializeComponent();
            this.timeMatrixConfig = timeMatrixConfig;

            // A short, empty or unreadable string leaves the missing hours off, because missing
            // bytes count as 0.
            var matrix = Helper.HexToByteArray(timeMatrixConfig.Times) ?? new byte[0];

            // Each hour gets a label in row 1 at column 1 + hour, then one button per day in rows
            // 2 to 8 of that column.
            for (int iH = 0; iH < 24; iH++)
            {
                
                var tb = new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment= HorizontalAlignment.Center,
                    Text = iH.ToString()
                };
                var border = new Border()
                {
                    Child = tb
                };
                System.Windows.Controls.Grid.SetColumn(border, 1 + iH);
                System.Windows.Controls.Grid.SetRow(border, 1);
                gridMatrix.Children.Add(border);
                for (int iD = 0; iD < 7; iD++)
                {
                    // Example: day 2, hour 13 reads byte 2 * 3 + 1 = 7 and bit 7 - 5 = 2, which is
                    // mask 0x04.
                    var byteIndex = iD * 3 + (iH >> 3);
                    var byteValue = (matrix.Length > byteIndex) ? matrix[byteIndex] : 0;

                    var toggleButton = new System.Windows.Controls.Primitives.ToggleButton()
                    {
                        Style = this.FindResource("ToggleButtonStyle") as Style,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch,                        
                        IsChecked = ((byteValue >> (7 - (iH & 7))) & 0x01) != 0
                    };

                    border = new Border()
                    {
                        Child = toggleButton                        
                    };
                    System.Windows.Controls.Grid.SetColumn(border, 1 + iH);
                    System.Windows.Controls.Grid.SetRow(border, 2 + iD);
                    gridMatrix.Children.Add(border);

                    toggleButtons.Add(toggleButton);
                }
            }
        }

        private void btnTimeMatrixSave_Click(object sender, RoutedEventArgs e)
        {
            // 24 / 8 * 7 gives 21 bytes, all clear, so only checked hours set bits, and any input
            // bytes past 21 are not kept.
            byte[] matrix = new byte[24 / 8 * 7];

            for (int iH = 0; iH < 24; iH++)
            {
                for (int iD = 0; iD < 7; iD++)
                {
                    var toggleButton = toggleButtons[iH * 7 + iD];
                    if (toggleButton.IsChecked == true)
                    {
                        var byteIndex = iD * 3 + (iH >> 3);
                        matrix[byteIndex] |= (byte)(1 << (7 - (iH & 7)));

                    }
                }
            }
            // Written as 42 uppercase hex characters with no separators.
            timeMatrixConfig.Times = BitConverter.ToString(matrix).Replace("-", string.Empty).ToUpper();
            DialogResult = true;
        }
    }
}
