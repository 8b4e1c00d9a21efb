/*
 * Drives and monitors one networked dome unit at item.Address over HTTP, using admin credentials
 * and the password typed in txtPwd. A click does one of three things. It posts a test trigger to a
 * station page, or it loads settings.json to fill the wireless list and learn the event server, or
 * it posts Alarm or Normal JSON events for the selected wireless IDs to that server. Status comes
 * from status.json through doPoll and ProcessPoll, which set the relay, sound, LED and alarm
 * labels and store each dome's colour and flash codes. While Poll is set, a 500 ms timer polls on
 * every other tick and redraws the four domes from the shared flashstate counter.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Web;

using Newtonsoft.Json;

namespace garneNor
{
    /// <summary>
    /// Interaction logic for InteractiveDome.xaml
    /// </summary>
    public partial class InteractiveDome : Window
    {
        /// <summary>
        /// Parallel to DevID: the entry at index j in the device combo maps to the two-letter
        /// prefix at the same index in DevID. Both arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] DevName = new string[] {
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
            "symeRel200"};
        /// <summary>
        /// Prefixes used to build SensorID. For example, "Pull" at index 1 gives "Pu", so list
        /// entry "1234" becomes "Pu-1234".
        /// </summary>
        public static readonly string[] DevID = new string[] {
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
            "Mi" };

        TelviLor.MainWindow.GridRow item;
        bool Poll;
        /// <summary>
        /// Counts 500 ms ticks from 0 to 15 while polling. Its low bits pick the on or off phase
        /// for each flash rate in SetDomeColour.
        /// </summary>
        int flashstate;
        /// <summary>
        /// One entry per dome rectangle, rect1 to rect4, holding numeric codes kept as strings from
        /// the last poll. They start at "0", so the first draw is transparent and steady.
        /// </summary>
        string[] domeColor;
        string[] domeFlash;
        /// <summary>
        /// server comes from settings.json, and location and basename come from status.json. All
        /// three are needed before a wireless send gives a full payload.
        /// </summary>
        string server, location, basename;

        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public InteractiveDome(TelviLor.MainWindow.GridRow item)
        {
            this.item = item;
            domeColor = new string[] { "0", "0", "0", "0" };
            domeFlash = new string[] { "0", "0", "0", "0" };
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The timer runs from construction onward, but a tick does nothing until Poll is set.
            // Closed stops it.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            dispatcherTimer.Start();
            Closed += (s, e) => dispatcherTimer.Stop();
            InitializeComponent();
        }

        ~InteractiveDome()
        {
            dispatcherTimer.Stop();
        }

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            string burl = null;
            string send = null;

            Button button = sender as Button;

            // Station buttons map to page letter A or B and a trigger number: the numbered buttons
            // 1 to 5, then InList 6, NotInList 7, InCan 8 and OutCan 9.
            if (button == btnA1)
            {
                burl = "A";
                send = "1";
            }
            else if (button == btnA2)
            {
                burl = "A";
                send = "2";
            }
            else if (button == btnA3)
            {
                burl = "A";
                send = "3";
            }
            else if (button == btnA4)
            {
                burl = "A";
                send = "4";
            }
            else if (button == btnA5)
            {
                burl = "A";
                send = "5";
            }
            else if (button == btnInListA)
            {
                burl = "A";
                send = "6";
            }
            else if (button == btnNotInListA)
            {
                burl = "A";
                send = "7";
            }
            else if (button == btnInCanA)
            {
                burl = "A";
                send = "8";
            }
            else if (button == btnOutCanA)
            {
                burl = "A";
                send = "9";
            }
            else if (button == btnB1)
            {
                burl = "B";
                send = "1";
            }
            else if (button == btnB2)
            {
                burl = "B";
                send = "2";
            }
            else if (button == btnB3)
            {
                burl = "B";
                send = "3";
            }
            else if (button == btnB4)
            {
                burl = "B";
                send = "4";
            }
            else if (button == btnB5)
            {
                burl = "B";
                send = "5";
            }
            else if (button == btnInListB)
            {
                burl = "B";
                send = "6";
            }
            else if (button == btnNotInListB)
            {
                burl = "B";
                send = "7";
            }
            else if (button == btnInCanB)
            {
                burl = "B";
                send = "8";
            }
            else if (button == btnOutCanB)
            {
                burl = "B";
                send = "9";
            }
            Mouse.OverrideCursor = Cursors.Wait;
            // This is the HTTP Basic credential form, base64 of "admin:password". It is built on
            // every click, though only the station branch passes it on.
            string auth64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:" + txtPwd.Text));
            // Only station buttons set both burl and send, so every other button falls through to
            // the branches below.
            if ((burl != null) && (send != null))
            {
                try
                {
                    // post my form, with item.Address in host:
                    var values = new List<KeyValuePair<string, string>>();
                    values.Add(new KeyValuePair<string, string>("TestTrig", send));
                    values.Add(new KeyValuePair<string, string>("END", "1"));
                    
                    var content = new FormUrlEncodedContent(values);
                    // FormUrlEncodedContent is used only to encode the form into a string. For
                    // example, send "3" gives "TestTrig=3&END=1", which is posted to
                    // /station{A|B}.shtm.
                    string contentstring = content.ReadAsStringAsync().Result;

                    TelviLor.MainWindow.SendHTML(item, contentstring, auth64, false, string.Format("/station{0}.shtm", burl));

                }
                catch (Exception ex)
                {
                    MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                }
            }
            else if (button == btnGetCfg)
            {
                WebClient rest = new WebClient();
                rest.Credentials = new NetworkCredential("admin", txtPwd.Text);
                try
                {
                    using (Stream stream = rest.OpenRead("http://" + item.Address + "/settings.json"))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            Dictionary<string, string> pollinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                            // "alarm" is a comma-separated list of wireless IDs, and empty pieces
                            // are skipped, so "12,34," adds two items. A missing key throws, and
                            // the error is shown in a message box.
                            string[] splits = pollinfo["alarm"].Split(',');
                            lstWireless.Items.Clear();
                            foreach (var str in splits)
                            {
                                if (str.Length > 0)
                                {
                                    lstWireless.Items.Add(str);
                                }
                            }
                            // server_name is stored here, and the wireless buttons refuse to send
                            // until it is non-empty, so Get Config must succeed first.
                            server = pollinfo["server_name"];
                            reader.Close();
                        }
                        stream.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                }

            }
            else if (button == btnSndWireless)
            {
                if ((lstWireless.SelectedItems.Count > 0) && (server != null) && (server.Length > 0) && (cbDevice.SelectedItem != null))
                {
                    try
                    {
                        foreach (var lsel in lstWireless.SelectedItems) // send all the selected devices
                        {
                            string sendname = null;
                            // Scans every name, and sendname ends up as the DevID at the matching
                            // index plus the selected list entry. When no name matches, that
                            // device is skipped without a message.
                            for (int j = 0; j < DevName.Count(); j++)
                            {
                                if (DevName[j].Equals(cbDevice.SelectedItem.ToString()))
                                {
                                    sendname = InteractiveDome.DevID[j] + "-" + lsel;
                                }
                            }
                            if (sendname != null)
                            {
                                DateTime localDate = DateTime.Now;
                                // Doubled braces are literal braces for string.Format. The four
                                // placeholders are BaseName, Description, SensorID and a
                                // fourteen-digit local timestamp in yyyyMMddHHmmss form. basename
                                // and location are JSON-escaped, but sendname is not.
                                string wsend = "[{{\"BaseName\":\"{0}\", \"Description\":\"{1}\", \"EventType\":\"Alarm\", \"SensorID\":\"{2}\", \"LastAntenna\":\"0\", \"LastBase\":\"\", \"LowBattery\":\"false\", \"TimeStamp\":\"{3}\"}}]";
                                var cont = new StringContent(string.Format(wsend, HttpUtility.JavaScriptStringEncode(basename), HttpUtility.JavaScriptStringEncode(location), sendname, localDate.ToString("yyyyMMddHHmmss")), Encoding.UTF8, "application/json");
                                // server_name carries a "json:" scheme, and it is rewritten to
                                // "http:" for the post. Each send waits, so devices go one at a
                                // time. The first failure, an error status included, skips the rest.
                                using (var restwrite = new System.Net.Http.HttpClient())
                                using (var response = restwrite.PostAsync(server.Replace("json:", "http:"), cont).Result)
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
                {
                    MessageBox.Show("Select one or more devices, and select a device type first.");
                }
            }
            else if (button == btnCancelWireless)
            {
                // This branch is the same as the send branch except that EventType is "Normal"
                // rather than "Alarm".
                if ((lstWireless.SelectedItems.Count > 0) && (server != null) && (server.Length > 0) && (cbDevice.SelectedItem != null))
                {
                    try
                    {
                        foreach (var lsel in lstWireless.SelectedItems) // send all the selected devices
                        {
                            string sendname = null;
                            for (int j = 0; j < DevName.Count(); j++)
                            {
                                if (DevName[j].Equals(cbDevice.SelectedItem.ToString()))
                                {
                                    sendname = InteractiveDome.DevID[j] + "-" + lsel;
                                }
                            }
                            if (sendname != null)
                            {
                                DateTime localDate = DateTime.Now;
                                string wsend = "[{{\"BaseName\":\"{0}\", \"Description\":\"{1}\", \"EventType\":\"Normal\", \"SensorID\":\"{2}\", \"LastAntenna\":\"0\", \"LastBase\":\"\", \"LowBattery\":\"false\", \"TimeStamp\":\"{3}\"}}]";
                                var cont = new StringContent(string.Format(wsend, HttpUtility.JavaScriptStringEncode(basename), HttpUtility.JavaScriptStringEncode(location), sendname, localDate.ToString("yyyyMMddHHmmss")), Encoding.UTF8, "application/json");
                                // The same "json:" to "http:" rewrite and stop-at-first-failure
                                // behaviour as the send branch apply here.
                                using (var restwrite = new System.Net.Http.HttpClient())
                                using (var response = restwrite.PostAsync(server.Replace("json:", "http:"), cont).Result)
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
                {
                    MessageBox.Show("Select one or more devices, and select a device type first.");
                }
            }

            // When polling is off, each click is followed by one status read and a redraw so the
            // window shows the result. flashstate is 0 here, so flashing domes draw in their on
            // phase.
            if (!Poll)
            {
                doPoll();
                SetDomeColour(rect1, domeColor[0], domeFlash[0]);
                SetDomeColour(rect2, domeColor[1], domeFlash[1]);
                SetDomeColour(rect3, domeColor[2], domeFlash[2]);
                SetDomeColour(rect4, domeColor[3], domeFlash[3]);
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Unchecking resets flashstate to 0, so the next start polls on its first tick and manual
        /// redraws show the on phase.
        /// </summary>
        private void chkPoll_Click(object sender, RoutedEventArgs e)
        {
            var check = sender as CheckBox;
            if (check.IsChecked == true)
            {
                Poll = true;
            }
            else
            {
                Poll = false;
                flashstate = 0;
            }
        }

        /// <summary>
        /// Runs on the UI thread and blocks it until status.json has been read or has failed. The
        /// body must be a flat JSON object whose values all deserialize as strings. Any failure is
        /// shown in a message box, and the stored dome state is left as it was.
        /// </summary>
        private void doPoll()
        {
            WebClient rest = new WebClient();
            rest.Credentials = new NetworkCredential("admin", txtPwd.Text);
            try
            {
                using (Stream stream = rest.OpenRead("http://" + item.Address + "/status.json"))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        Dictionary<string, string> pollinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                        ProcessPoll(pollinfo);
                        reader.Close();
                    }
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (Poll)
            {
                // Polling happens only on even ticks, so about once a second. Odd ticks only
                // redraw the flash phase from the last poll.
                // The timer stops while a poll runs, so an error box does not let ticks stack up
                // more polls and boxes behind it.
                if ((flashstate & 1) == 0)
                {
                    dispatcherTimer.Stop();
                    doPoll();
                    // Restarting only while the window is visible stops a poll that ends after
                    // Closed from starting the timer again.
                    if (IsVisible) dispatcherTimer.Start();
                }
                SetDomeColour(rect1, domeColor[0], domeFlash[0]);
                SetDomeColour(rect2, domeColor[1], domeFlash[1]);
                SetDomeColour(rect3, domeColor[2], domeFlash[2]);
                SetDomeColour(rect4, domeColor[3], domeFlash[3]);
                // The domes are redrawn on every tick so flash phases change every 500 ms even
                // though fresh data arrives only every second.
                flashstate++;
                if (flashstate == 16) //flashes every 1 & 2 secs, whole sequence repeats every 8 secs.
                {
                    flashstate = 0;
                }
            }
        }

        /// <summary>
        /// Each call overwrites the stored location, basename and dome codes that later sends and
        /// redraws read. Updates are applied in order, so if a key is missing partway, the steps
        /// before it stand and the rest are silently skipped.
        /// </summary>
        private void ProcessPoll(Dictionary<string, string> info)
        {
            try
            {

                if (info["curR1"].Equals("1"))
                {
                    imgRly.Source = new BitmapImage(new Uri("RelayOn.png", UriKind.Relative));
                    lblRly.Content = "Relay On";
                }
                else
                {
                    imgRly.Source = new BitmapImage(new Uri("RelayOff.png", UriKind.Relative));
                    lblRly.Content = "Relay Off";
                }
                // These two fields are kept only for the wireless event payloads.
                location = info["Location"];
                basename = info["DeviceName"];

                if (info["LEDA1"].Equals("1"))
                {
                    rectA1.Fill = Brushes.Red;
                }
                else
                {
                    rectA1.Fill = Brushes.Transparent;
                }

                if (info["LEDA2"].Equals("1"))
                {
                    rectA2.Fill = Brushes.Red;
                }
                else
                {
                    rectA2.Fill = Brushes.Transparent;
                }

                if (info["LEDB1"].Equals("1"))
                {
                    rectB1.Fill = Brushes.Red;
                }
                else
                {
                    rectB1.Fill = Brushes.Transparent;
                }

                if (info["LEDB2"].Equals("1"))
                {
                    rectB2.Fill = Brushes.Red;
                }
                else
                {
                    rectB2.Fill = Brushes.Transparent;
                }

                // Each domeStatN is comma-separated: field 0 is a numeric status, field 1 is the
                // colour code, field 2 is the sound value and field 3 is the flash code. Fewer
                // than four fields or a non-numeric status throws, and the error is shown in a
                // message box.
                string[] domestatact = info["domeStat1"].Split(',');
                short domestat = short.Parse(domestatact[0]);
                domeColor[0] = domestatact[1];
                domeFlash[0] = domestatact[3];
                string soundact = "0";
                // The sound label shows field 2 of the first dome, in order 1 to 4, whose status
                // is not "0".
                if (!domestatact[0].Equals("0"))
                {
                    soundact = domestatact[2];
                }

                domestatact = info["domeStat2"].Split(',');
                // The four statuses are ORed into one mask for the alarm label below. For example,
                // domeStat1 "5,1,2,0" and domeStat2 "16,2,0,1" give 0x15, so the label shows "A1
                // A3" and then "B1", and the sound label shows "Snd On:2".
                domestat |= short.Parse(domestatact[0]);
                domeColor[1] = domestatact[1];
                domeFlash[1] = domestatact[3];
                if (!domestatact[0].Equals("0") && soundact.Equals("0"))
                {
                    soundact = domestatact[2];
                }

                domestatact = info["domeStat3"].Split(',');
                domestat |= short.Parse(domestatact[0]);
                domeColor[2] = domestatact[1];
                domeFlash[2] = domestatact[3];
                if (!domestatact[0].Equals("0") && soundact.Equals("0"))
                {
                    soundact = domestatact[2];
                }

                domestatact = info["domeStat4"].Split(',');
                domestat |= short.Parse(domestatact[0]);
                domeColor[3] = domestatact[1];
                domeFlash[3] = domestatact[3];
                if (!domestatact[0].Equals("0") && soundact.Equals("0"))
                {
                    soundact = domestatact[2];
                }
                if (soundact.Equals("0"))
                {
                    imgSnd.Source = new BitmapImage(new Uri("SoundOff.png", UriKind.Relative));
                    lblSnd.Content = "Sound Off";
                }
                else
                {
                    imgSnd.Source = new BitmapImage(new Uri("SoundOn.png", UriKind.Relative));
                    lblSnd.Content = "Snd On:" + soundact;
                }

                lblAlarm.Content = "Alarms" + Environment.NewLine;
                // The low four bits label A1 to A4 and the next four label B1 to B4. Any bits
                // above 0x80 are ignored.
                if ((domestat & 0x01) != 0)
                {
                    lblAlarm.Content += "A1 ";
                }
                if ((domestat & 0x02) != 0)
                {
                    lblAlarm.Content += "A2 ";
                }
                if ((domestat & 0x04) != 0)
                {
                    lblAlarm.Content += "A3 ";
                }
                if ((domestat & 0x08) != 0)
                {
                    lblAlarm.Content += "A4 ";
                }
                lblAlarm.Content += Environment.NewLine;
                if ((domestat & 0x10) != 0)
                {
                    lblAlarm.Content += "B1 ";
                }
                if ((domestat & 0x20) != 0)
                {
                    lblAlarm.Content += "B2 ";
                }
                if ((domestat & 0x40) != 0)
                {
                    lblAlarm.Content += "B3 ";
                }
                if ((domestat & 0x80) != 0)
                {
                    lblAlarm.Content += "B4 ";
                }
            }
            catch (Exception ex)
            {
                // A missing key is ignored so a partial status leaves the window as far as it got.
                // Other errors, such as parse or index failures, are shown.
                if (!(ex is KeyNotFoundException))
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Both col and flash must be numeric, or short.Parse throws. The flash code only blanks
        /// the colour during the off phase. With flashstate 0 to 15, code 1 blanks on ticks 4 to 7
        /// and 12 to 15, code 2 blanks on ticks 2, 3, 6, 7 and so on, and code 3 blanks on every
        /// odd tick. Any other flash code draws steady.
        /// </summary>
        void SetDomeColour(Rectangle r, string col, string flash)
        {
            switch (short.Parse(flash))
            {
                case 1: //Flash fast, flashstate bit 2 gives us a 2 sec cycle.
                    if (((flashstate >> 2) & 1) == 1)
                    {
                        col = "0";
                    }
                    break;
                case 2: //Flash med, flashstate bit 1 gives us a 1 sec cycle.
                    if (((flashstate >> 1) & 1) == 1)
                    {
                        col = "0";
                    }
                    break;
                case 3: //Pulse, flashstate lowest bit gives us a 500ms cycle.
                    if ((flashstate & 1) == 1)
                    {
                        col = "0";
                    }
                    break;
                default:
                    break;
            }
            // Codes 0 to 7 map to brushes. Any other code leaves the rectangle's previous fill in
            // place.
            switch (short.Parse(col))
            {
                case 0:
                    r.Fill = Brushes.Transparent;
                    break;
                case 1:
                    r.Fill = Brushes.Red;
                    break;
                case 2:
                    r.Fill = Brushes.Green;
                    break;
                case 3:
                    r.Fill = Brushes.Goldenrod;
                    break;
                case 4:
                    r.Fill = Brushes.Blue;
                    break;
                case 5:
                    r.Fill = Brushes.Violet;
                    break;
                case 6:
                    r.Fill = Brushes.Cyan;
                    break;
                case 7:
                    r.Fill = Brushes.White;
                    break;
                default:
                    break;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo's items are DevName in order, so the selected text always matches an entry
            // for the SensorID lookup in the wireless branches.
            foreach (var str in DevName)
            {
                cbDevice.Items.Add(str);
            }
            this.Title += " " + item.Service;
        }

    }
}
