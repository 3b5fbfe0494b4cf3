/*
 * A modal window that edits the EvSrc value of a caller-supplied EventSourceConfig, then writes
 * the selected combo box index back on save.
 */
using System.Windows;

namespace CalvaVan
{
    public partial class EventSourceSetupWindow : Window
    {
        private EventSourceConfig eventSourceConfig;

        public class EventSourceConfig
        {
            public int EvSrc { get; set; }
        }

        public EventSourceSetupWindow(EventSourceConfig eventSourceConfig)
        {
            InitializeComponent();
            // Values 1 and 2 select their own entries, and any other value, such as 3, falls back
            // to index 0.
            this.eventSourceConfig = eventSourceConfig;

            // Set initial values on controls
            cbEventSource.SelectedIndex = (eventSourceConfig.EvSrc == 2) ? 2 :
                                          (eventSourceConfig.EvSrc == 1) ? 1 : 0;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Transfer values into object
            eventSourceConfig.EvSrc = cbEventSource.SelectedIndex;

            // Close windows with positive result
            this.DialogResult = true;
        }
    }
}
