using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace CalvaVan
{
    /// <summary>
    /// Takes the device view's place during a firmware update; MainWindow keeps feeding it status,
    /// log and Poll. A serial update sends the chosen file through FwUpdateTransfer. A background
    /// update sends the one command cmd_ota=1 (in the form of cmd_rst=1), after which the device
    /// fetches and installs its firmware by itself and reports "FW: pos" the same way. After its
    /// restart the device names the new firmware in a VERSION line (status comp_fwv).
    /// </summary>
    public partial class FwUpdateWindow : DeviceViewAbstraction
    {
        public delegate void DisconnectEventHandler(bool isReconnect);
        /// <summary>
        /// Raised once: with false by Close, with true 3 s after the new firmware is reported, so
        /// that MainWindow reconnects and shows the restarted device.
        /// </summary>
        public event DisconnectEventHandler DisconnectEvent;

        private readonly FwUpdateSetupWindow.UpdateType updateType;
        private readonly FwUpdateTransfer transfer;
        private bool isStarted;
        private bool isClosed;
        private DateTime? doneTime;

        public FwUpdateWindow(string product, string version, FwUpdateSetupWindow.UpdateType updateType, string filename)
        {
            InitializeComponent();
            this.updateType = updateType;
            Product = product;
            Version = version;
            // No config is asked for while the update runs.
            IsAllowUpdateConfig = false;
            tbFwDevice.Text = product + " " + version;
            if (updateType == FwUpdateSetupWindow.UpdateType.SerialUpdate)
            {
                transfer = FwUpdateTransfer.FromFile(filename);
                if (transfer == null)
                {
                    tbFwState.Text = string.Format(Translate.GetValue("msgFwFileError"), filename);
                }
            }
        }

        public override double GetViewWidth() { return 480; }
        public override double GetViewHeight() { return 230; }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            EndUpdate(false);
        }

        private void EndUpdate(bool isReconnect)
        {
            isClosed = true;
            DisconnectEvent?.Invoke(isReconnect);
        }

        private void SendChunk(Dictionary<string, string> data)
        {
            if (data != null)
            {
                OnSendData(this, data);
            }
            pbFwUpdate.Value = transfer.Percent;
            tbFwState.Text = transfer.IsSent ? Translate.GetValue("txtFwRestarting") : string.Format(Translate.GetValue("txtFwSending"), transfer.Percent);
        }

        public override void OnLog(string log)
        {
            if (transfer != null && !isClosed && log.StartsWith("File packet loss"))
            {
                SendChunk(transfer.OnPacketLoss(DateTime.UtcNow));
            }
        }

        public override void OnStatus(Dictionary<string, string> status)
        {
            if (isClosed || !isStarted || doneTime != null)
            {
                return;
            }
            // The new firmware is named by a VERSION line, or by a status fwv other than the one the
            // update started from; either counts only once the whole file is out, or for a
            // background update.
            string newVersion = status.ContainsKey("comp_fwv") ? status["comp_fwv"] : (status.ContainsKey("fwv") && status["fwv"] != version ? status["fwv"] : null);
            if (newVersion != null && (transfer == null || transfer.IsSent))
            {
                doneTime = DateTime.UtcNow;
                pbFwUpdate.IsIndeterminate = false;
                pbFwUpdate.Value = 100;
                tbFwState.Text = string.Format(Translate.GetValue("txtFwNewFirmware"), newVersion);
            }
            else if (status.ContainsKey("fwPos") && int.TryParse(status["fwPos"], out int pos))
            {
                if (transfer != null)
                {
                    SendChunk(transfer.OnFwPos(pos, DateTime.UtcNow));
                }
                else
                {
                    tbFwState.Text = string.Format(Translate.GetValue("txtFwOtaProgress"), pos);
                }
            }
        }

        public override void OnConfig(Dictionary<string, string> config)
        {
        }

        /// <summary>
        /// Called from the reader loop's thread; the work runs on the UI thread, where status and
        /// log arrive too.
        /// </summary>
        public override void Poll()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
            {
                if (isClosed)
                {
                    return 0;
                }
                if (doneTime != null)
                {
                    if ((DateTime.UtcNow - doneTime.Value).TotalMilliseconds >= 3000)
                    {
                        EndUpdate(true);
                    }
                }
                else if (updateType == FwUpdateSetupWindow.UpdateType.OtaUpdate)
                {
                    if (!isStarted)
                    {
                        isStarted = true;
                        OnSendData(this, new Dictionary<string, string> { ["cmd_ota"] = "1" });
                        pbFwUpdate.IsIndeterminate = true;
                        tbFwState.Text = Translate.GetValue("txtFwOtaStarted");
                    }
                }
                else if (transfer != null)
                {
                    isStarted = true;
                    SendChunk(transfer.Poll(DateTime.UtcNow));
                }
                return 0;
            }, null);
        }

        public override DateTime? GetWifiScanStartTime()
        {
            return null;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
        }
    }
}
