/*
 * Drives one beacon, picked from a grid row. Fetching settings.json fills the list of wireless
 * sensor IDs and stores the event server URL. The send and cancel buttons then post Alarm or
 * Normal events for the selected sensors to that server. While polling is on, status.json is read
 * every second to show the two relay states and to store the location and device name, which the
 * posted events carry. Posting therefore needs a prior config fetch, and it uses whatever the last
 * successful poll stored. All network calls run synchronously on the UI thread.
 */
using TelviLor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace garneNor
{
    /// <summary>
    /// Interaction logic for InteractiveBeacon.xaml
    /// </summary>
    public partial class InteractiveBeacon : Window
    {
        /// <summary>
        /// Supplies the beacon address for every request and the service name for the title.
        /// </summary>
        MainWindow.GridRow item;
        /// <summary>
        /// Set by the polling checkbox and read on each timer tick.
        /// </summary>
        bool Poll = false;
        /// <summary>
        /// Taken from server_name in settings.json. Send and cancel refuse to run while it is null
        /// or empty.
        /// </summary>
        string server = null;
        /// <summary>
        /// Set by ProcessPoll and sent as the event Description.
        /// </summary>
        string location = null;
        /// <summary>
        /// Set by ProcessPoll and sent as the event BaseName.
        /// </summary>
        string basename = null;

        /// <summary>
        /// Matches DevID by index; both hold 18 entries. These are also the combo box items.
        /// </summary>
        static public readonly string[] DevName = new string[] {
            "Pendant",
            "Pull",
            "Smoke Detector",
            "Security Event",
            "Activity Device",
            "Flood",
            "Check In",
            "Toilet Flush",
            "Temperature Fault",
            "Common Area",
            "Custom Device",
            "Beacon Input",
            "Dome Input",
            "Position Pendant",
            "Staff",
            "Menu",
            "Activities",
            "symeRel200"
        };

        /// <summary>
        /// Prefix joined to the sensor ID with a dash. For example, "Flood" is index 5, giving
        /// "Fl", so sensor 1234 becomes "Fl-1234".
        /// </summary>
        static public readonly string[] DevID = new string[] {
            "Pe",
            "Pu",
            "Sm",
            "Se",
            "Ac",
            "Fl",
            "Ci",
            "To",
            "Te",
            "Co",
            "Cu",
            "Wb",
            "Di",
            "Pp",
            "St",
            "Me",
            "At",
            "Mi"
        };

        System.Windows.Threading.DispatcherTimer dispatcherTimer;

        /// <summary>
        /// The timer starts before the controls exist, but ticks do nothing until polling is
        /// switched on.
        /// </summary>
        public InteractiveBeacon(MainWindow.GridRow item)
        {
            this.item = item;
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
            // Stops ticking once the window closes.
            Closed += (s, e) => dispatcherTimer.Stop();
            InitializeComponent();
        }

        ~InteractiveBeacon()
        {
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// Whichever button was pressed, a status poll follows and the wait cursor is cleared
        /// afterwards.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            Mouse.OverrideCursor = Cursors.Wait;

            if (btn == btnGetCfg)
            {
                // Uses user admin with the password typed into the window.
                var webClient = new WebClient();
                webClient.Credentials = new NetworkCredential("admin", txtPwd.Text);
                try
                {
                    using (var istream = webClient.OpenRead(@"http://" + item.Address + @"/settings.json"))
                    {
                        using (var reader = new StreamReader(istream))
                        {
                            var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                            // "alarm" holds comma-separated sensor IDs. Empty pieces are dropped,
                            // so "12,34," lists 12 and 34. A missing key throws and ends up in the
                            // message box.
                            var wless = result["alarm"].Split(',');
                            lstWireless.Items.Clear();
                            foreach (var s in wless)
                                if (s.Length > 0)
                                    lstWireless.Items.Add(s);
                            server = result["server_name"];

                            reader.Close();
                        }
                        istream.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                }
            }
            else if (btn == btnSndWireless)
                if (lstWireless.SelectedItems.Count > 0 && server != null && server.Length > 0 && cbDevice.SelectedItem != null)
                {
                    try
                    {
                        // Each selected sensor is posted separately.
                        foreach (var wireless in lstWireless.SelectedItems)
                        {
                            string cbDev = null;
                            // Finds the selected type by its display name. The names are distinct,
                            // so at most one matches.
                            for (var i = 0; i < DevName.Count(); i++)
                                if (DevName[i].Equals(cbDevice.SelectedItem.ToString()))
                                    cbDev = DevID[i] + "-" + wireless;

                            // A selection whose name has no match is skipped silently.
                            if (cbDev != null)
                            {
                                // Doubled braces escape the format placeholders. The timestamp is
                                // local time as yyyyMMddHHmmss.
                                string json = @"[{{""BaseName"":""{0}"", ""Description"":""{1}"", ""EventType"":""Alarm"", ""SensorID"":""{2}"", ""LastAntenna"":""0"", ""LastBase"":"""", ""LowBattery"":""false"", ""TimeStamp"":""{3}""}}]";
                                HttpContent content = new StringContent(string.Format(json,
                                    HttpUtility.JavaScriptStringEncode(basename), HttpUtility.JavaScriptStringEncode(location), cbDev,
                                    DateTime.Now.ToString("yyyyMMddHHmmss")), Encoding.UTF8, "application/json");

                                // The "json:" scheme in server_name is sent as HTTP. Result blocks
                                // the UI thread, so any failure, an error status included, arrives
                                // here as an exception. The first one stops the remaining sensors.
                                using (var client = new HttpClient())
                                using (var response = client.PostAsync(server.Replace("json:", "http:"), content).Result)
                                {
                                    response.EnsureSuccessStatusCode();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                    }
                }
                else
                    MessageBox.Show("Select one or more devices, and select a device type first.");
            else if (btn == btnCancelWireless)
                if (lstWireless.SelectedItems.Count > 0 && server != null && server.Length > 0 && cbDevice.SelectedItem != null)
                {
                    try
                    {
                        foreach (var wireless in lstWireless.SelectedItems)
                        {
                            string cbDev = null;
                            for (var i = 0; i < DevName.Count(); i++)
                                if (DevName[i].Equals(cbDevice.SelectedItem.ToString()))
                                    cbDev = DevID[i] + "-" + wireless;

                            if (cbDev != null)
                            {
                                // Same body as the send button but with EventType Normal.
                                string json = @"[{{""BaseName"":""{0}"", ""Description"":""{1}"", ""EventType"":""Normal"", ""SensorID"":""{2}"", ""LastAntenna"":""0"", ""LastBase"":"""", ""LowBattery"":""false"", ""TimeStamp"":""{3}""}}]";
                                HttpContent content = new StringContent(string.Format(json,
                                    HttpUtility.JavaScriptStringEncode(basename), HttpUtility.JavaScriptStringEncode(location), cbDev,
                                    DateTime.Now.ToString("yyyyMMddHHmmss")), Encoding.UTF8, "application/json");

                                // Failures behave as in the send branch: the first one stops the
                                // loop.
                                using (var client = new HttpClient())
                                using (var response = client.PostAsync(server.Replace("json:", "http:"), content).Result)
                                {
                                    response.EnsureSuccessStatusCode();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                    }
                }
                else
                    MessageBox.Show("Select one or more devices, and select a device type first.");

            // Runs even after a failed action, so a second message box can follow the first.
            doPoll();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Only flips the flag; the next timer tick acts on it.
        /// </summary>
        private void chkPoll_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked.GetValueOrDefault())
                Poll = true;
            else
                Poll = false;
        }

        /// <summary>
        /// Any failure shows a message box. While polling is on, this repeats a second after each
        /// box is closed, until the beacon answers.
        /// </summary>
        private void doPoll()
        {
            // Reads status.json with the same admin credentials as the config fetch.
            var webClient = new WebClient();
            webClient.Credentials = new NetworkCredential("admin", txtPwd.Text);
            try
            {
                using (var istream = webClient.OpenRead(@"http://" + item.Address + @"/status.json"))
                {
                    using (var reader = new StreamReader(istream))
                    {
                        var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                        ProcessPoll(result);
                        reader.Close();
                    }
                    istream.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Fires once a second.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (Poll)
            {
                // The timer stops while a poll runs, so an error box does not let ticks stack up
                // more polls and boxes behind it.
                dispatcherTimer.Stop();
                doPoll();
                // Restarts only while the window is shown, so hiding or closing it ends polling.
                if (IsVisible) dispatcherTimer.Start();
            }
        }

        /// <summary>
        /// Only "1" counts as on; any other value shows off. Keys are read in order, so a missing
        /// key keeps earlier updates but leaves the later fields unchanged.
        /// </summary>
        private void ProcessPoll(Dictionary<string, string> info)
        {
            try
            {
                if (info["curR1"].Equals("1"))
                {
                    imgRly.Source = new BitmapImage(new Uri("RelayOn.png", UriKind.Relative));
                    lblRly.Content = "Relay 1 On";
                }
                else
                {
                    imgRly.Source = new BitmapImage(new Uri("RelayOff.png", UriKind.Relative));
                    lblRly.Content = "Relay 1 Off";
                }
                if (info["curR2"].Equals("1"))
                {
                    imgRly2.Source = new BitmapImage(new Uri("RelayOn.png", UriKind.Relative));
                    lblRly2.Content = "Relay 2 On";
                }
                else
                {
                    imgRly2.Source = new BitmapImage(new Uri("RelayOff.png", UriKind.Relative));
                    lblRly2.Content = "Relay 2 Off";
                }
                // These values feed the next send or cancel.
                location = info["Location"];
                basename = info["DeviceName"];
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Adds the names in DevName order so each item's text matches the lookup in btn_Click.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (string key in DevName)
                cbDevice.Items.Add(key);

            // Appends the row's service name to the window title.
            Title = Title + " " + item.Service;
        }
    }
}
