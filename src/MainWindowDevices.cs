/*
 * Connects the window to the USB controller, loads the scenario into it and patches its firmware.
 * InitDevices creates the protocol object and hooks its arrival and removal watchers. Their events
 * are posted to the UI thread, where ConnectDevice and DisconnectDevice update the view model's
 * status and flags. Both then call MasterLoadUpdate, which keeps one list item for every eight
 * channels. LoadBtn_Click packs the table with BuildScenary and sends it; a successful send marks
 * the current controller's item as loaded. Window_Closed returns early when the protocol object
 * was never created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace LEDController
{
    public partial class MainWindow
    {
        private USBXpressProtocol usb;

        private void InitDevices()
        {
            VM.DevStat = "Устройство не подключено";
            try
            {
                // If this constructor throws, usb stays null and no watcher is hooked;
                // Window_Closed checks for that case.
                usb = new USBXpressProtocol();
            }
            catch (Exception ex)
            {
                VM.DevStat = "USB недоступен: " + ex.Message;
                return;
            }
            // The watchers report on their own threads.
            usb.cWatcher.EventArrived += (s, e) => Dispatcher.BeginInvoke(new Action(ConnectDevice));
            usb.rWatcher.EventArrived += (s, e) => Dispatcher.BeginInvoke(new Action(DisconnectDevice));
            // This check runs once at start, so a device that is already present is picked up
            // without waiting for a watcher event.
            ConnectDevice();
        }

        private void ConnectDevice()
        {
            // Repeated arrival events do nothing once a device is connected, and neither does an
            // event when no device is detected.
            if (VM.DevConnected || !usb.DetectDevice())
                return;
            usb.ReadDeviceInfo();
            VM.DevConnected = true;
            VM.DevInfoVis = true;
            // DevConnected and DevInfoVis are already set at this point. An unknown device
            // therefore shows as connected, but the load button stays disabled and no update is
            // offered.
            if (usb.DeviceInfo == null)
            {
                VM.DevStat = "Неизвестное устройство" + (usb.FirmwareVersion != null ? ", прошивка " + usb.FirmwareVersion : "");
                return;
            }
            ShowDeviceStatus();
            VM.DevNom = usb.DeviceNumber;
            // Only the device's minor version is compared. For example, a known firmware Version
            // of 5 against a device at x.3 offers an update.
            VM.IsUpdateNeeded = usb.DeviceInfo.Firmware != null && usb.DeviceInfo.Firmware.Version > usb.FirmwareVersion.Minor;
            VM.LoadBtnEnable = true;
            // With CONNECTED, the list is rebuilt only when the needed count differs, so marks
            // from earlier loads survive a reconnect.
            MasterLoadUpdate(MasterLoadUpdateStates.CONNECTED);
        }

        private void ShowDeviceStatus()
        {
            VM.DevStat = string.Format("{0}, прошивка {1}, номер {2}", usb.DeviceInfo.Name, usb.FirmwareVersion, usb.DeviceNumber);
        }

        private void DisconnectDevice()
        {
            usb.Disconnect();
            // A removal event after which the device still reports as connected changes nothing.
            if (usb.device.isConnected)
                return;
            usb.ConnectionClose();
            VM.DevConnected = false;
            VM.DevInfoVis = false;
            VM.IsUpdateNeeded = false;
            VM.LoadBtnEnable = false;
            VM.DevStat = "Устройство не подключено";
            MasterLoadUpdate(MasterLoadUpdateStates.DISCONNECTED);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (usb == null)
                return;
            usb.cWatcher.Stop();
            usb.rWatcher.Stop();
            usb.ConnectionClose();
        }

        /// <summary>
        /// One controller per 8 channels. With no state the scenario changed, so no controller
        /// holds it any more; LOADED moves the controller DevNom into the loaded group.
        /// </summary>
        internal void MasterLoadUpdate(MasterLoadUpdateStates? state = null)
        {
            // This is ceiling division: 17 channels give (17 + 7) / 8 = 3 controllers, and 0
            // channels give an empty list.
            int needed = (VM.ChanCount + 7) / 8;
            // A null state always rebuilds the list, which clears every loaded mark. Other states
            // rebuild only on a count change.
            if (state == null || VM.DevLBItems.Count != needed)
                VM.DevLBItems = new ObservableCollection<DevItem>(Enumerable.Range(0, needed).Select(i => new DevItem { Position = i }));
            if (state == MasterLoadUpdateStates.LOADED)
            {
                DevItem item = VM.DevLBItems.FirstOrDefault(d => d.Position == VM.DevNom);
                if (item != null)
                    item.GroupName = DevItem.ItemGroupTitles[1];
                // The default view is refreshed so that its grouping picks up the changed
                // GroupName.
                CollectionViewSource.GetDefaultView(VM.DevLBItems).Refresh();
            }
            VM.DevNeeded = needed;
            VM.DevWithScenary = VM.DevLBItems.Count(d => d.GroupName == DevItem.ItemGroupTitles[1]);
            VM.DevMasterLoadInfo = string.Format("Нужно контроллеров: {0}, со сценарием: {1}", VM.DevNeeded, VM.DevWithScenary);
        }

        /// <summary>
        /// Per frame: its timing, then each channel's value after brightness and white balance.
        /// </summary>
        private byte[] BuildScenary()
        {
            var data = new List<byte>();
            // For each frame, one timing byte is written, then each row's value: 1 byte in gray
            // mode or 3 in RGB. For example, 2 frames with 3 rows in RGB give 2 × (1 + 9) = 20
            // bytes.
            for (int c = 0; c < CRC.innerDic.Count; c++)
            {
                data.Add(VM.Timings[c]);
                foreach (CRCRow row in CRC)
                {
                    if (VM.Mode_0_RGB_1_Gray)
                        data.Add(UIDataTable.CalcFinalGrayValue(row[c].Item1, VM.BrightnessMultiplier, VM.WBmin, VM.WBmax));
                    else
                    {
                        data.Add(UIDataTable.CalcFinalValue(row[c].Item1, VM.BrightnessMultiplier));
                        data.Add(UIDataTable.CalcFinalValue(row[c].Item2, VM.BrightnessMultiplier));
                        data.Add(UIDataTable.CalcFinalValue(row[c].Item3, VM.BrightnessMultiplier));
                    }
                }
            }
            return data.ToArray();
        }

        private void LoadBtn_Click(object sender, RoutedEventArgs e)
        {
            TableGrid.EndEdit();
            DateTime date = TimeDate.SelectedDate ?? DateTime.Today;
            // A missing date falls back to today, and a missing hour or minute falls back to 0.
            var time = new DateTime(date.Year, date.Month, date.Day, TimeHour.Value ?? 0, TimeMinute.Value ?? 0, 0);
            // DevNom is cast to a byte, so only its low 8 bits are sent.
            usb.DeviceNumber = (byte)VM.DevNom;
            usb.ChannelBinds = VM.ChannelBinds.Select(b => b.ScenarioChannel).ToArray();
            usb.SCENARY = BuildScenary();
            VM.ScLoading = true;
            // TransmitionStart runs on the UI thread and is awaited by nothing, so the window is
            // disabled until it returns.
            IsEnabled = false;
            bool loaded = usb.TransmitionStart(LoopsRb.IsChecked == true, LoopsUpDown.Value ?? 0, time, VM.ChanCount, VM.FrameCount);
            IsEnabled = true;
            VM.ScLoading = false;
            if (loaded)
                MasterLoadUpdate(MasterLoadUpdateStates.LOADED);
            else
                MessageBox.Show(this, "Сценарий не загружен.", App.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            VM.PatchingProgress = 0;
            // The update flag is cleared while patching and set again only if patching fails.
            VM.IsUpdateNeeded = false;
            string error;
            IsEnabled = false;
            try
            {
                // An empty string means success. An exception's message is handled the same way as
                // a returned error.
                error = await usb.PatchFirmware(VM);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            IsEnabled = true;
            if (error != "")
            {
                VM.IsUpdateNeeded = true;
                MessageBox.Show(this, error, "Ошибка обновления прошивки", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The status line is refreshed so that it shows the new firmware version.
            ShowDeviceStatus();
        }
    }
}
