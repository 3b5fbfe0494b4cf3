/*
 * Modal dialog that, on submit, copies the command text into the caller's CommandConfig and sets
 * DialogResult true. The button is enabled only while the text contains a non-whitespace
 * character.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for CommandWindow.xaml
    /// </summary>
    public partial class CommandWindow : Window
    {
        public class CommandConfig
        {
            public string Cmd { get; set; }
        }
        CommandConfig commandConfig;
        public CommandWindow(CommandConfig commandConfig)
        {
            InitializeComponent();
            this.commandConfig = commandConfig;
        }

        private void tbCommand_KeyDown(object sender, KeyEventArgs e)
        {
            // Return calls the click handler directly. Passing null arguments works because the
            // handler uses neither of them.
            if (e.Key == Key.Return)
            {
                btnCommand_Click(null, null);
            }
        }

        private void All_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            btnCommand.IsEnabled = !String.IsNullOrWhiteSpace(tbCommand.Text);
        }

        private void btnCommand_Click(object sender, RoutedEventArgs e)
        {
            commandConfig.Cmd = tbCommand.Text;
            DialogResult = true;
        }
    }
}
