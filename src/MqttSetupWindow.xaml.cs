/*
 * Lets the user edit MQTT login details and manage three certificate file slots: a CA certificate,
 * a client certificate and a client key. The constructor fills the fields from a caller-supplied
 * MqttConfig, and Save writes only the username and password back into that same object. Storing
 * or deleting a certificate goes through the MqttCertificateProcess event, whose subscriber does
 * the file work. Each slot shows the returned file name, or "-", and shows its delete button only
 * while a name is displayed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for MqttSetupWindow.xaml
    /// </summary>
    public partial class MqttSetupWindow : Window
    {
        /// <summary>
        /// This is the caller's own object, not a copy, so the caller sees Save's edits through its
        /// reference.
        /// </summary>
        private MqttConfig mqttConfig;

        public MqttSetupWindow(MqttConfig mqttConfig)
        {
            InitializeComponent();

            this.mqttConfig = mqttConfig;

            // The stored password is shown back, so Save keeps it unless it is retyped.
            tbMqttUsr.Text = mqttConfig.Username;
            tbMqttPW.Text = mqttConfig.Password;

      
            // A null or empty name shows "-". Hidden rather than Collapsed keeps the button's
            // layout space, so the row does not shift when the button reappears.
            if (String.IsNullOrEmpty(mqttConfig.CaCrtFilename))
            {
                tbMqttCaCrtFn.Text = "-";
                // disable delete button 
                btnDeleteMqttCaCrt.Visibility = Visibility.Hidden;
            } else
            {
                tbMqttCaCrtFn.Text = mqttConfig.CaCrtFilename;
                // enable delete button
                btnDeleteMqttCaCrt.Visibility = Visibility.Visible;
            }
            if (String.IsNullOrEmpty(mqttConfig.ClientCrtFilename))
            {
                tbMqttClientCrtFn.Text = "-";
                // disable delete button 
                btnDeleteMqttClientCrt.Visibility = Visibility.Hidden;
            }
            else
            {
                tbMqttClientCrtFn.Text = mqttConfig.ClientCrtFilename;
                // enable delete button
                btnDeleteMqttClientCrt.Visibility = Visibility.Visible;
            }
            if (String.IsNullOrEmpty(mqttConfig.ClientKeyFilename))
            {
                tbMqttClientKeyFn.Text = "-";
                // disable delete button 
                btnDeleteMqttClientKey.Visibility = Visibility.Hidden;
            }
            else
            {
                tbMqttClientKeyFn.Text = mqttConfig.ClientKeyFilename;
                // enable delete button
                btnDeleteMqttClientKey.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The text boxes are copied into the shared config only here, so closing the window any
        /// other way leaves mqttConfig unchanged.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.mqttConfig.Username = tbMqttUsr.Text;
            this.mqttConfig.Password = tbMqttPW.Text;

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true. The certificate file names are not written into mqttConfig here.
            this.DialogResult = true;
        }

        public class MqttConfig
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string CaCrtFilename { get; set; }
            public string ClientCrtFilename { get; set; }
            public string ClientKeyFilename { get; set; }
        }

        /// <summary>
        /// Handlers pass the action "store" or "delete" and a slot key naming one of the three
        /// certificates. For "store", the returned string is shown as the file name, and null means
        /// nothing was stored.
        /// </summary>
        internal delegate string MqttCertificateProcessHandler(string action, string caName);

        internal event MqttCertificateProcessHandler MqttCertificateProcess;

        private void btnLoadMqttCaCrt_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber, or a subscriber returning null, result is null and the slot
            // keeps its previous display. With several subscribers, only the last one's return
            // value is used.
            string result = this.MqttCertificateProcess?.Invoke("store", "mqttCaCrt");

            if (result != null)
            {
                tbMqttCaCrtFn.Text = result;

                // enable delete button
                btnDeleteMqttCaCrt.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same flow as the CA load, for the client certificate slot.
        /// </summary>
        private void btnLoadMqttClientCrt_Click(object sender, RoutedEventArgs e)
        {
            string result = this.MqttCertificateProcess?.Invoke("store", "mqttClientCrt");

            if (result != null)
            {
                tbMqttClientCrtFn.Text = result;

                // enable delete button
                btnDeleteMqttClientCrt.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same flow again, for the client key slot.
        /// </summary>
        private void btnLoadMqttClientKey_Click(object sender, RoutedEventArgs e)
        {
            string result = this.MqttCertificateProcess?.Invoke("store", "mqttClientKey");

            if (result != null)
            {
                tbMqttClientKeyFn.Text = result;

                // enable delete button
                btnDeleteMqttClientKey.Visibility = Visibility.Visible;
            }
        }


        private void btnDeleteMqttCaCrt_Click(object sender, RoutedEventArgs e)
        {
            // The return value is ignored, and the slot resets even when no handler is attached,
            // so the display does not confirm that a file was removed.
            this.MqttCertificateProcess?.Invoke("delete", "mqttCaCrt");

            tbMqttCaCrtFn.Text = "-";

            // disable delete button
            btnDeleteMqttCaCrt.Visibility = Visibility.Hidden;
        }

        private void btnDeleteMqttClientCrt_Click(object sender, RoutedEventArgs e)
        {
            // Same reset as the CA delete, for the client certificate.
            this.MqttCertificateProcess?.Invoke("delete", "mqttClientCrt");

            tbMqttClientCrtFn.Text = "-";

            // disable delete button
            btnDeleteMqttClientCrt.Visibility = Visibility.Hidden;
        }

        private void btnDeleteMqttClientKey_Click(object sender, RoutedEventArgs e)
        {
            // Same reset, for the client key.
            this.MqttCertificateProcess?.Invoke("delete", "mqttClientKey");

            tbMqttClientKeyFn.Text = "-";

            // disable delete button
            btnDeleteMqttClientKey.Visibility = Visibility.Hidden;
        }
    }
}
