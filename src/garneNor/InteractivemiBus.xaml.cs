/*
 * Runs a WPF window that drives the miBus devices behind one unit (item), posting form data to its
 * /mibus.shtm page over HTTP with the "admin" user and the password typed in txtPwd. "Get config"
 * reads that page's HTML table into lstmiBus, and the other actions post to every selected row.
 * Buttons A1 to A5 send a trigger, and right-click menus on the dome rectangles and the sound
 * image send colour and sound settings through the two ICommand classes. CurCol1 and CurSnd are
 * shared by both command classes, so each post carries the last value the other one sent. Every
 * action ends with doPoll, which reads /status.json and shows the chosen device's bit in rectA1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json;

namespace garneNor
{
    /// <summary>
    /// Interaction logic for InteractivemiBus.xaml
    /// </summary>
    public partial class InteractivemiBus : Window
    {
        /// <summary>
        /// The unit this window talks to: its Address builds every URL and its Service is added to
        /// the title.
        /// </summary>
        private TelviLor.MainWindow.GridRow item;
        private string location;
        private string basename;
        /// <summary>
        /// Last sound and dome-1 colour that were sent; both start at 0 until a menu choice is made
        /// with a device selected.
        /// </summary>
        private int CurSnd;
        private int CurCol1;

        /// <summary>
        /// One row of the device table: Id goes into miBusBut and picks the status bit, and Serial
        /// goes into miBusSet values.
        /// </summary>
        public class RowItem
        {
            public string Id { get; set; }
            public string Device { get; set; }
            public string Serial { get; set; }
        }

        /// <summary>
        /// Command for a colour menu item, tied to the dome rectangle that opened the menu; the
        /// last character of that rectangle's name picks the miBusSetN field.
        /// </summary>
        public class SettingsCommand : ICommand
        {
            private InteractivemiBus myBus;
            private Rectangle light;
            
            public SettingsCommand(InteractivemiBus parent, Rectangle inLight)
            {
                myBus = parent;
                light = inLight;
            }
            /// <summary>
            /// Always enabled, and CanExecuteChanged is never raised.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }
            
            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Paints the dome first, then posts to each selected device in turn on the UI thread,
            /// with the wait cursor shown until the closing poll is done.
            /// </summary>
            public void Execute(object parameter)
            {
                MenuItem parm = parameter as MenuItem;

                Mouse.OverrideCursor = Cursors.Wait;

                // Basic auth token from "admin:password", handed to SendHTML for each post.
                string base64BasicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:" + myBus.txtPwd.Text));

                SetDomeColour(light, parm.PersistId - 2);
                // Only dome 1's colour is kept, because a sound change re-sends miBusSet1 with
                // CurCol1. With no device selected nothing is sent, so nothing is kept.
                if (light.Name[light.Name.Length - 1] == '1' && myBus.lstmiBus.SelectedItems.Count > 0) myBus.CurCol1 = parm.PersistId - 2;

                foreach (RowItem row in myBus.lstmiBus.SelectedItems)
                {
                    try
                    {
                        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                        // Value is "serial,colour,sound"; e.g. serial AB12, PersistId 4 and CurSnd
                        // 0 give miBusSet1 with value AB12,2,0 for a rectangle whose name ends in
                        // 1.
                        pairs.Add(new KeyValuePair<string, string>("miBusSet" + light.Name[light.Name.Length - 1].ToString(), row.Serial + "," + (parm.PersistId - 2).ToString() + "," + myBus.CurSnd.ToString()));
                        pairs.Add(new KeyValuePair<string, string>("END", "1"));
                        var req = new FormUrlEncodedContent(pairs);
                        // FormUrlEncodedContent only does the encoding here; the string is read
                        // back synchronously and sent by SendHTML.
                        var body = req.ReadAsStringAsync().Result;

                        TelviLor.MainWindow.SendHTML(myBus.item, body, base64BasicAuth, false, "/mibus.shtm");
                        // With several devices, each post is followed by 800 ms so the unit gets
                        // them one at a time.
                        if (myBus.lstmiBus.SelectedItems.Count > 1) Thread.Sleep(800);
                    }
                    catch (Exception e) //catch any exception and report
                    {
                        MessageBox.Show("For IP:" + myBus.item.Address + ":" + e.Message);
                    }
                }
                // A single device still gets one 800 ms pause, so the poll below sees the new
                // state; with none selected there is no wait.
                if (myBus.lstmiBus.SelectedItems.Count == 1) Thread.Sleep(800);
                myBus.doPoll();

                Mouse.OverrideCursor = null;

                // Nothing was sent, so the dome painted earlier is cleared back to transparent.
                if (myBus.lstmiBus.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Select one or more devices first");
                    SetDomeColour(light, 0);
                }
            }
            /// <summary>
            /// Colour codes 0 to 7 map to brushes, 0 being transparent; any other value leaves the
            /// fill as it was.
            /// </summary>
            private void SetDomeColour(Rectangle r, int col)
            {
                switch (col)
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
                }
            }
        }

        /// <summary>
        /// Command for a sound menu item, tied to the image that opened the menu; it always posts
        /// miBusSet1, so the sound rides with dome 1's stored colour.
        /// </summary>
        public class ImgSettingsCommand : ICommand
        {
            private InteractivemiBus myBus;
            private Image light;

            public ImgSettingsCommand(InteractivemiBus parent, Image inLight)
            {
                myBus = parent;
                light = inLight;
            }
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                MenuItem parm = parameter as MenuItem;

                Mouse.OverrideCursor = Cursors.Wait;

                string base64BasicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:" + myBus.txtPwd.Text));

                // The menu gives Sound Off 0 and Sound 1 to 15 as 1 to 15, and every later colour
                // post sends this value. With no device selected nothing is sent, so nothing is kept.
                if (myBus.lstmiBus.SelectedItems.Count > 0) myBus.CurSnd = parm.PersistId - 2;
                SetDomeSnd(light, parm.PersistId - 2);

                foreach (RowItem row in myBus.lstmiBus.SelectedItems)
                {
                    try
                    {
                        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                        // Sends CurCol1 so the dome-1 colour last sent is kept while only the
                        // sound changes.
                        pairs.Add(new KeyValuePair<string, string>("miBusSet1", row.Serial + "," + myBus.CurCol1.ToString() + "," + myBus.CurSnd.ToString()));
                        pairs.Add(new KeyValuePair<string, string>("END", "1"));
                        var req = new FormUrlEncodedContent(pairs);
                        var body = req.ReadAsStringAsync().Result;

                        TelviLor.MainWindow.SendHTML(myBus.item, body, base64BasicAuth, false, "/mibus.shtm");
                        if (myBus.lstmiBus.SelectedItems.Count > 1) Thread.Sleep(800);
                    }
                    catch (Exception e) //catch any exception and report
                    {
                        MessageBox.Show("For IP:" + myBus.item.Address + ":" + e.Message);
                    }
                }
                if (myBus.lstmiBus.SelectedItems.Count == 1) Thread.Sleep(800);
                myBus.doPoll();

                Mouse.OverrideCursor = null;

                if (myBus.lstmiBus.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Select one or more devices first");
                    SetDomeSnd(light, 0);
                }
            }
            /// <summary>
            /// Only off versus on is shown: 0 loads SoundOff.png and any other number SoundOn.png,
            /// both as relative URIs.
            /// </summary>
            private void SetDomeSnd(Image r, int snd)
            {
                if( snd == 0 )
                    r.Source = new BitmapImage(new Uri("SoundOff.png", UriKind.Relative));
                else
                    r.Source = new BitmapImage(new Uri("SoundOn.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// The item is stored before InitializeComponent so it is already set when Grid_Loaded
        /// runs.
        /// </summary>
        public InteractivemiBus(TelviLor.MainWindow.GridRow item)
        {
            this.item = item;
            InitializeComponent();
        }

        /// <summary>
        /// Turns the HTML table into rows of cell strings with regexes, not an HTML parser; since
        /// "." stops at newlines, a row's cells must be on one line to be found.
        /// </summary>
        public List<List<string>> getTableData(string tbl)
        {
            List<List<string>> table = new List<List<string>>();

            foreach (Match m in Regex.Matches(tbl, @"<tr><td>.+?</tr>"))    // split into rows
            {
                List<string> vals = new List<String>();
                // Each match runs from "td>" to the next "<", and Substring cuts off those ends;
                // e.g. "<td>AB12</td>" gives "td>AB12<" and then "AB12". A cell holding markup
                // keeps only the text before its first tag.
                foreach (Match m2 in Regex.Matches(m.Value, @"(?<=<)td>.+?<"))   // split columns
                {
                    vals.Add(m2.Value.Substring(3, m2.Value.Length - 4));
                }
                // Rows with no cell text, such as header rows, are left out.
                if( vals.Count > 0 )
                    table.Add(vals);
            }
            return table;
        }

        /// <summary>
        /// Handles buttons A1 to A5 and Get config; every branch, even an unknown button, ends with
        /// a status poll.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            string trig = null;
            Button btn = sender as Button;
            if (btn == btnA1) trig = "1";
            else if (btn == btnA2) trig = "2";
            else if (btn == btnA3) trig = "3";
            else if (btn == btnA4) trig = "4";
            else if (btn == btnA5) trig = "5";

            Mouse.OverrideCursor = Cursors.Wait;

            string base64BasicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:" + txtPwd.Text));

            // A trigger button posts miBusBut with the row Id and miBusTrig with the button
            // number, paced like the menu commands.
            if (trig != null)
            {               
                foreach (RowItem row in lstmiBus.SelectedItems)
                {
                    try
                    {
                        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                        pairs.Add(new KeyValuePair<string, string>("miBusBut", row.Id));
                        pairs.Add(new KeyValuePair<string, string>("miBusTrig", trig));
                        pairs.Add(new KeyValuePair<string, string>("END", "1"));
                        var req = new FormUrlEncodedContent(pairs);
                        var body = req.ReadAsStringAsync().Result;

                        TelviLor.MainWindow.SendHTML(item, body, base64BasicAuth, false, "/mibus.shtm");
                        if( lstmiBus.SelectedItems.Count > 1 ) Thread.Sleep(800);
                    }
                    catch (Exception er) //catch any exception and report
                    {
                        MessageBox.Show("For IP:" + item.Address + ":" + er.Message);
                    }
                }
                if (lstmiBus.SelectedItems.Count == 1) Thread.Sleep(800);

                if (lstmiBus.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Select one or more devices first");
                }
            }
            else if (btn == btnGetCfg)
            {
                // Reads the device list from the same page the posts go to, using the same admin
                // credentials.
                WebClient webClient = new WebClient();
                webClient.Credentials = new NetworkCredential("admin", txtPwd.Text);

                try
                {
                    using (Stream stream = webClient.OpenRead("http://" + item.Address + "/mibus.shtm"))
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            string status = streamReader.ReadToEnd();
                            List<List<string>> table = getTableData(status);

                            // The list is cleared only after the page was read, so a failed
                            // request leaves the old rows in place.
                            lstmiBus.Items.Clear();
                            foreach (List<string> lst in table)
                            {
                                // Rows with fewer than three cells are skipped; any extra cells
                                // are ignored.
                                if (lst.Count >= 3)
                                {
                                    lstmiBus.Items.Add(new RowItem { Id = lst[0], Device = lst[1], Serial = lst[2] });
                                }
                            }
                            streamReader.Close();
                        }
                        stream.Close();
                    }
                }
                catch (Exception er) //catch any exception and report
                {
                    MessageBox.Show("For IP:" + item.Address + ":" + er.Message);
                }
            }
            // Also runs after a failed request, so a bad address or password can show a second
            // error box.
            doPoll();

            Mouse.OverrideCursor = null;
        }
            
        /// <summary>
        /// Fetches /status.json, parses it into a flat string dictionary with Newtonsoft.Json and
        /// passes it to ProcessPoll; any failure is shown with the unit's address.
        /// </summary>
        private void doPoll()
        {
            WebClient webClient = new WebClient();
            webClient.Credentials = new NetworkCredential("admin", txtPwd.Text);

            try
            {
                using (Stream stream = webClient.OpenRead("http://" + item.Address + "/status.json"))
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        string status = streamReader.ReadToEnd();

                        Dictionary<string, string> eventDetails = JsonConvert.DeserializeObject<Dictionary<string, string>>(status);

                        ProcessPoll(eventDetails);

                        streamReader.Close();
                    }
                    stream.Close();
                }
            }
            catch (Exception e) //catch any exception and report
            {
                MessageBox.Show("For IP:" + item.Address + ":" + e.Message);
            }
        }
        
        /// <summary>
        /// Stores Location and DeviceName, then, only when exactly one device is selected, lights
        /// rectA1 red if that device's bit is set in miBusStat, read as hex.
        /// </summary>
        private void ProcessPoll(Dictionary<string, string> info)
        {
            try
            {
                location = info["Location"];
                basename = info["DeviceName"];

                if (lstmiBus.SelectedItems.Count == 1)
                {
                    // Bit is Id minus 1; e.g. Id "3" gives bit 2, and miBusStat "4" has that bit
                    // set, so rectA1 turns red.
                    int bit = Convert.ToUInt16((lstmiBus.SelectedItems[0] as RowItem).Id) - 1;

                    if ((Convert.ToUInt64(info["miBusStat"], 16) & (1ul << bit)) != 0)
                        rectA1.Fill = Brushes.Red;
                    else
                        rectA1.Fill = Brushes.Transparent;
                }
            }
            catch (Exception e) //catch any exception and report
            {
                // A missing key ends the update without a message; a missing Location or
                // DeviceName also skips the rectA1 update.
                if (!(e is KeyNotFoundException))
                    MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Adds the unit's Service to the window title.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Title + " " + item.Service;
        }

        /// <summary>
        /// Every menu item's DataContext is replaced with a command holding the clicked rectangle,
        /// so the one shared cmButton menu acts on whichever dome opened it.
        /// </summary>
        private void rect_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = this.FindResource("cmButton") as ContextMenu;
            Rectangle r = sender as Rectangle;

            cm.PlacementTarget = r;

            for (int i = 0; i < cm.Items.Count; i++)
            {
                ((MenuItem)cm.Items[i]).DataContext = new SettingsCommand(this, r);
            }
            cm.IsOpen = true;
        }

        /// <summary>
        /// Same as the dome menu, but imButton's items get commands holding the clicked sound
        /// image.
        /// </summary>
        private void imgSnd_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = this.FindResource("imButton") as ContextMenu;
            Image r = sender as Image;

            cm.PlacementTarget = r;

            for (int i = 0; i < cm.Items.Count; i++)
            {
                ((MenuItem)cm.Items[i]).DataContext = new ImgSettingsCommand(this, r);
            }
            cm.IsOpen = true;
        }
    }
}
