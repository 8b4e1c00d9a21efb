/*
 * Finds devices that advertise "_http._tcp" over zeroconf and lists them in a grid, then lets the
 * user configure, test, update and reset them over HTTP. The resolver's AddService events are
 * filtered in OnServiceAdded and handed to the dispatcher, where AddItem writes them into the
 * static gridlist keyed by device name. A 2-second DispatcherTimer re-queries the resolver on
 * every fifth tick, and scanCount caps how many re-queries happen before the timer stops itself.
 * Settings, password and reboot go out as hand-built form POSTs over raw sockets. Firmware and
 * config files go out as multipart uploads through WebRequest. At load the window also checks for
 * a netsh firewall rule named after the process and adds one if none is found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using garneNor;

namespace TelviLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in Window_Loaded when left Shift is held. It makes OnServiceAdded accept every
        /// record whatever its service string. It is static because OnServiceAdded is static;
        /// btnTest_Click uses a local of the same name instead.
        /// </summary>
        private static bool ShiftDown;
        /// <summary>
        /// Created and subscribed in Window_Loaded. The timer tick and F5 both reach it through
        /// dispatcherTimer_Tick.
        /// </summary>
        private ZeroconfResolver resolv;
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Ticks left until the next refresh. With a 2-second interval, counting down from 5 gives
        /// one refresh about every 10 seconds.
        /// </summary>
        int resetList = 5;
        /// <summary>
        /// Refreshes left before the timer stops itself. It starts at 5, which is about 50 seconds
        /// of scanning. A value of -1, set by btnScan_Click when Shift is held, is never
        /// decremented because the tick only counts down while it is above zero, so scanning then
        /// runs until stopped by hand. Zero means stopped.
        /// </summary>
        int scanCount = 5;

        /// <summary>
        /// Static so the static callbacks can reach it. It is assigned in Window_Loaded before the
        /// resolver starts, and it is only changed from dispatcher-invoked code and UI handlers.
        /// </summary>
        static ObservableCollection<GridRow> gridlist;

        /// <summary>
        /// One row per device. Service holds the record's Name, not its service string, and is the
        /// key used for de-duplication and for the prefix checks that choose a device window. Port
        /// stays a string and is parsed with int.Parse in SendHTML.
        /// </summary>
        public class GridRow
        {
            public string Service { get; set; }
            public string Address { get; set; }
            public string Version { get; set; }
            public string Port { get; set; }
        }

        /// <summary>
        /// Attached as DataContext to the context-menu items and given the clicked MenuItem as its
        /// parameter. It routes by Header text: a header containing "Config" opens settings, one
        /// containing "Interactive" opens the interactive window, and any other header goes to
        /// domiBus. The parameter must be a MenuItem, or mi is null and reading its Header throws.
        /// </summary>
        public class SettingsCommand : ICommand
        {
            /// <summary>
            /// Always true, and CanExecuteChanged is never raised, so the menu items are always
            /// enabled.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }
            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                MenuItem mi = (parameter as MenuItem);

                // Works on the application's main window rather than on a captured instance, so
                // the command object holds no reference of its own.
                var mw = (Application.Current.MainWindow as MainWindow);
                if (mi.Header.ToString().Contains("Config"))
                {
                    mw.doSettings();
                }
                else if (mi.Header.ToString().Contains("Interactive"))
                {
                    mw.doInteractive();
                }
                else
                {
                    mw.domiBus();
                }
            }

        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters here: gridlist must exist and be bound before the resolver starts,
        /// because discovery callbacks add rows to it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If the entry assembly has no version, the ?. turns the missing version into null and
            // the title ends after "Ver ".
            Title = "Test symeRel Devices Ver " + Assembly.GetEntryAssembly().GetName().Version?.ToString();
            gridlist = new ObservableCollection<GridRow>();
            dataGrid1.ItemsSource = gridlist;

            // Read only once, at load, so holding Shift later does not change filtering; only the
            // left Shift key counts.
            if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                ShiftDown = true;
            }

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Two seconds per tick; refresh spacing and scan length are counted in these ticks.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
            dispatcherTimer.Start();

            resolv = new ZeroconfResolver();
            // Subscribed before StartRx so that no record raised at the start is missed.
            resolv.AddService += OnServiceAdded;

            resolv.StartRx("_http._tcp");

            // Removing ".vshost" makes the rule name the same whether or not the app runs under
            // the Visual Studio hosting process.
            var ProductName = Process.GetCurrentProcess().ProcessName.Replace(".vshost", "");
            // isFirewallEnabled also returns false when netsh cannot be run, so OpenFirewall is
            // tried in that case too.
            if (!isFirewallEnabled(ProductName))
            {
                OpenFirewall(ProductName);
            }
        }

        /// <summary>
        /// Trace from the start: resetList goes 5→4→3→2→1→0 over five ticks. At 0 it is reset to 5
        /// and the query is refreshed, and scanCount drops by one. When scanCount reaches 0 the
        /// timer stops and the button offers a restart. F5 also calls this method directly.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (--resetList == 0)
            {
                resetList = 5;
                // The refresh happens even when scanCount is 0 or -1. Only the countdown and the
                // stop depend on scanCount.
                resolv.RefreshRx("_http._tcp");
                if (scanCount > 0)
                {
                    // The decrement only happens inside the positive check, so -1 and 0 never
                    // change here.
                    if (--scanCount == 0)
                    {
                        dispatcherTimer.Stop();
                        btnScan.Content = "Restart Scan For Changes";
                    }
                }
            }
        }
        /// <summary>
        /// Receives every resolved record. Matching records become a GridRow, which is posted to
        /// the UI dispatcher; the grid is never touched here.
        /// </summary>
        private static void OnServiceAdded(object o, ZeroconfRecord args)
        {
            //main message receiver
            Trace.WriteLine(string.Format("*** Found name = '{0}', addr = '{1}', port = '{2}'",
                                          args.Name, args.IPAddress, args.Port));
            // A null service string passes only when ShiftDown is set. The null check comes first,
            // so StartsWith is never called on null.
            if ((args.Service != null && args.Service.StartsWith("MIPOSITION")) || ShiftDown)
            {
                // The display name becomes the grid key. Two records with the same name share one
                // row.
                string name = args.Name;
                // Substring(11) drops the 10-character "MIPOSITION" prefix plus one separator. The
                // rest becomes the version, e.g. "MIPOSITION_1_2_3B0" gives "1.2.3B0" and then
                // "1.2.3"; "_1_2B45" gives "1.2 Build 45"; "_1_2BDEBUG" gives "1.2 Debug";
                // "_SERVICE" gives an empty version, and so does a service string of 11 characters
                // or fewer, or none, which Shift lets through.
                string ver = args.Service?.Length > 11 ? args.Service.Substring(11) : "";
                ver = ver.Replace('_', '.');
                if (ver.Equals("SERVICE"))
                {
                    ver = "";
                }
                else if (ver.EndsWith("B0"))
                {
                    ver = ver.Substring(0, ver.Length - 2);
                }
                else if (!ver.Contains("DEBUG"))
                {
                    ver = ver.Replace("B", " Build ");
                }
                else
                {
                    ver = ver.Replace("BDEBUG", " Debug");
                }
                var item = new GridRow { Service = name, Address = args.IPAddress, Port = args.Port, Version = ver };
                // BeginInvoke queues AddItem at Background priority and returns at once.
                // ParameterizedThreadStart only serves as a delegate type matching
                // AddItem(object); no thread is created.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ParameterizedThreadStart(AddItem), item);
            }
        }

        /// <summary>
        /// Runs on the dispatcher. If a row with the same Service already exists, the indexer
        /// replaces it in place, so a re-announced device updates its address, port and version
        /// without a duplicate row. Otherwise the row is appended.
        /// </summary>
        private static void AddItem(object item)
        {
            //add a device
            GridRow GR = (GridRow)item;
            // Only one row per name can exist, because every add checks first. FirstOrDefault
            // therefore finds that row or null.
            var result = gridlist.Where(x => x.Service == GR.Service).FirstOrDefault();
            if (result != null)
            {
                //already in grid
                gridlist[gridlist.IndexOf(result)] = GR;
                return;
            }
            //add to grid
            gridlist.Add(GR);
        }

        private void dataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //open the web pagw
            if (dataGrid1.SelectedItem == null)
            {
                return;
            }
            var selectedRow = (dataGrid1.SelectedItem as GridRow);
            Trace.WriteLine($"{selectedRow.Address}");
            // The port is read from the row now in gridlist with that name, which may have
            // replaced the selected object after a newer announcement.
            var listedRow = gridlist.Where(x => x.Service == selectedRow.Service).FirstOrDefault();
            if (listedRow.Port.Equals("80"))
            {
                Process.Start("http://" + selectedRow.Address);
            }
            else
            {
                Process.Start("http://" + selectedRow.Address + ":" + listedRow.Port);
            }
        }

        /// <summary>
        /// F5 empties the grid and forces an immediate refresh. Setting resetList to 1 makes the
        /// direct tick call decrement it to 0, refresh now and restart the 10-second countdown.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            //F5 to reload data grid
            if (e.Key == Key.F5)
            {
                gridlist.Clear();
                resetList = 1;
                // This call also counts against scanCount and can stop the timer, just as a real
                // tick would.
                dispatcherTimer_Tick(sender, e);
            }
        }

        /// <summary>
        /// Shows SetConfig modally. On OK it runs up to four stages for each selected row, in this
        /// order: form changes, settings download, file upload, and then password change and
        /// reboot. Each stage has its own try/catch, so a failure shows a message naming the
        /// address and the loop goes on to the next stage and device. Reboot comes last so the
        /// earlier requests reach the device before it restarts.
        /// </summary>
        private void doSettings()
        {
            SetConfig settings = new SetConfig();
            settings.Owner = this;
            // The position in this list is what gets sent: "Steady" is index 0 and "Flash Fast" is
            // index 3.
            ObservableCollection<string> flashValues = new ObservableCollection<string>();
            flashValues.Add("Steady");
            flashValues.Add("Flash Slow");
            flashValues.Add("Flash Normal");
            flashValues.Add("Flash Fast");
            settings.cbxFlash.ItemsSource = flashValues;
            settings.cbxFlash.SelectedIndex = 0;
            if (settings.ShowDialog() == true)
            {
                // Cleared only after the loop; Cancel never sets it.
                Mouse.OverrideCursor = Cursors.Wait;
                //set config
                //download settings or firmware
                foreach (GridRow item in dataGrid1.SelectedItems)
                {
                    // Basic-auth text is base64 of "user:password", rebuilt for each device
                    // because the password stage below may overwrite it with the new password.
                    string credentials = Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(settings.txtUser.Text + ":" + settings.txtPwd.Text));
                    // The form stage runs only if at least one change box is ticked, so a dialog
                    // that only asks for downloads or a reboot sends no form.
                    if (settings.chkChangeCfg.IsChecked == true ||
                        settings.chkChangeEMS.IsChecked == true ||
                        settings.chkChangeLocalCancel.IsChecked == true ||
                        settings.chkChangeSupervision.IsChecked == true ||
                        settings.chkChangePing.IsChecked == true ||
                        settings.chkChangeFlash.IsChecked == true)
                    {
                        //some form change requested
                        try
                        {
                            List<KeyValuePair<string, string>> formData = new List<KeyValuePair<string, string>>();
                            if (settings.chkChangeCfg.IsChecked == true)
                            {
                                formData.Add(new KeyValuePair<string, string>("config_name", settings.txtCfg.Text));
                            }
                            if (settings.chkChangeEMS.IsChecked == true)
                            {
                                formData.Add(new KeyValuePair<string, string>("server_name", settings.txtEMS.Text));
                            }
                            if (settings.chkChangeLocalCancel.IsChecked == true)
                            {
                                // Unchecked sends an empty value rather than leaving the field
                                // out.
                                formData.Add(new KeyValuePair<string, string>("LocalCan",
                                    settings.chkLocalCancel.IsChecked == true ? "ON" : ""));
                            }
                            if (settings.chkChangeSupervision.IsChecked == true)
                            {
                                formData.Add(new KeyValuePair<string, string>("Supervision",
                                    settings.chkSupervision.IsChecked == true ? "ON" : ""));
                            }
                            if (settings.chkChangePing.IsChecked == true)
                            {
                                // This one is inverted: a ticked chkPing sends "OFF" and an
                                // unticked one sends "ON".
                                formData.Add(new KeyValuePair<string, string>("pingw",
                                    settings.chkPing.IsChecked == true ? "OFF" : "ON"));
                            }
                            if (settings.chkChangeFlash.IsChecked == true)
                            {
                                // The same selected index goes to all four flash fields; for
                                // example, "Flash Normal" sends "2" four times.
                                formData.Add(new KeyValuePair<string, string>("flash1", settings.cbxFlash.SelectedIndex.ToString()));
                                formData.Add(new KeyValuePair<string, string>("flash2", settings.cbxFlash.SelectedIndex.ToString()));
                                formData.Add(new KeyValuePair<string, string>("flash3", settings.cbxFlash.SelectedIndex.ToString()));
                                formData.Add(new KeyValuePair<string, string>("flash4", settings.cbxFlash.SelectedIndex.ToString()));
                            }
                            //last should be smaller size due to tcpip bug
                            formData.Add(new KeyValuePair<string, string>("END", "1"));
                            // FormUrlEncodedContent escapes the values, for example config_name "A
                            // B" becomes "config_name=A+B&END=1". .Result blocks until the string
                            // is ready.
                            var enctype = new FormUrlEncodedContent(formData);
                            string Content = enctype.ReadAsStringAsync().Result;
                            // boot is false, so SendHTML reads the reply until the device closes
                            // the connection.
                            SendHTML(item, Content, credentials, false, "/system.shtm");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                        }
                    }
                    // Fetches /settings.json and saves it only when Content-Disposition names a
                    // file. Otherwise the body is read from the stream but never saved.
                    if (settings.chkDnldCfg.IsChecked == true)
                    {
                        WebClient wc = new WebClient();
                        wc.Credentials = new NetworkCredential(settings.txtUser.Text, settings.txtPwd.Text);
                        try
                        {
                            using (var Stream = wc.OpenRead("http://" + item.Address + "/settings.json"))
                            {
                                var filename = string.Empty;
                                var contentDisposition = wc.ResponseHeaders["content-disposition"];
                                if (!string.IsNullOrEmpty(contentDisposition))
                                {
                                    string lookFor = "filename=";
                                    int index = contentDisposition.IndexOf(lookFor, StringComparison.CurrentCultureIgnoreCase);
                                    if (index >= 0)
                                    {
                                        // Takes everything after "filename=" up to the end of the
                                        // header and drops the quotes. Path.GetFileName then
                                        // strips any directory part, so 'attachment;
                                        // filename="dev1.json"' gives "dev1.json" and the file
                                        // always lands in txtDnldDir.
                                        filename = Path.GetFileName(contentDisposition.Substring(index + lookFor.Length).Replace("\"", ""));
                                        if (filename == "." || filename == "..")
                                        {
                                            filename = string.Empty;
                                        }
                                    }
                                }
                                if (filename.Length > 0)
                                {
                                    using (StreamReader sr = new StreamReader(Stream))
                                    {
                                        // WriteAllText replaces any existing file with the same
                                        // name.
                                        File.WriteAllText(Path.Combine(settings.txtDnldDir.Text, filename), sr.ReadToEnd());
                                        sr.Close();
                                    }
                                }
                                Stream.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                        }
                    }
                    // Uploads the chosen file as form field "flash". UploadFiles only rewrites
                    // addresses in files whose extension ends in "json", so a binary image is sent
                    // unchanged, but capped at 512 KiB.
                    if (settings.chkDnldFwr.IsChecked == true)
                    {
                        WebClient client = new WebClient();
                        client.Credentials = new NetworkCredential(settings.txtUser.Text, settings.txtPwd.Text);
                        try
                        {
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                            // FileMode.Open requires the file to exist. A missing path throws here
                            // and is reported by the catch below.
                            using (FileStream fs = File.Open(settings.txtFwr.Text, System.IO.FileMode.Open))
                            {
                                string URL = "http://" + item.Address + "/firmwareupdate.htm";
                                var files = new List<UploadFile> { new UploadFile
                                {
                                    Name = "flash",
                                    Filename = Path.GetFileName(settings.txtFwr.Text),
                                    ContentType = "application/octet-stream",
                                    Stream = fs,
                                    Credentials = credentials
                                } };
                                // UploadFiles reports its own errors and returns null, so the
                                // catch below only sees failures opening the file or finding a
                                // local address.
                                UploadFiles(URL, files, "192.168.4.10", GetLocalIPAddress());
                            }
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                        }
                    }
                    // The password change is sent before the reboot, so the reboot request must
                    // use the new credentials rebuilt inside the password branch.
                    if (settings.chkBoot.IsChecked == true || settings.chkChangePwd.IsChecked == true)
                    {
                        try
                        {
                            List<KeyValuePair<string, string>> formData = new List<KeyValuePair<string, string>>();
                            if (settings.chkChangePwd.IsChecked == true)
                            {
                                // The old password is the one typed for authentication, so it must
                                // be the device's current password.
                                formData.Add(new KeyValuePair<string, string>("OldPwd", settings.txtPwd.Text));
                                formData.Add(new KeyValuePair<string, string>("NewPwd", settings.txtNewPwd.Text));
                                formData.Add(new KeyValuePair<string, string>("END", "1"));
                                var enctype = new FormUrlEncodedContent(formData);
                                string Content = enctype.ReadAsStringAsync().Result;
                                SendHTML(item, Content, credentials, false, "/system.shtm");
                                // The credentials are rebuilt with the new password so the reboot
                                // below authenticates after the change.
                                credentials = Convert.ToBase64String(
                                    System.Text.Encoding.ASCII.GetBytes(settings.txtUser.Text + ":" + settings.txtNewPwd.Text));
                            }
                            if (settings.chkBoot.IsChecked == true)
                            {
                                // Clearing first makes the reboot body just "Reboot=1", with no
                                // END field and no password fields.
                                formData.Clear();
                                formData.Add(new KeyValuePair<string, string>("Reboot", "1"));
                                var enctype = new FormUrlEncodedContent(formData);
                                string Content = enctype.ReadAsStringAsync().Result;
                                // boot is true, so SendHTML sends and closes without waiting for a
                                // reply.
                                SendHTML(item, Content, credentials, true, "/system.shtm");
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("For IP:" + item.Address + ":" + ex.Message);
                        }
                    }
                }
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens a non-modal window for the current SelectedItem only, even when several rows are
        /// selected. Names starting "miDome" or "miBus" open InteractiveDome, other "mi" names open
        /// InteractiveBeacon, and anything else asks the user. Cancel, or closing the question,
        /// opens nothing.
        /// </summary>
        private void doInteractive()
        {
            if (dataGrid1.SelectedItems != null && dataGrid1.SelectedItems.Count > 0)
            {
                var item = (dataGrid1.SelectedItem as GridRow);
                // "miDome" and "miBus" must be tested before the bare "mi", because both also
                // start with "mi".
                if (item.Service.StartsWith("miDome") || item.Service.StartsWith("miBus"))
                {
                    new InteractiveDome(item) { Owner = this }.Show();
                }
                else if (item.Service.StartsWith("mi"))
                {
                    new InteractiveBeacon(item) { Owner = this }.Show();
                }
                else
                {
                    MessageBoxResult result = MessageBox.Show("Is this a Dome?", "Unknown Device", MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Yes)
                    {
                        new InteractiveDome(item) { Owner = this }.Show();
                    }
                    if (result == MessageBoxResult.No)
                    {
                        new InteractiveBeacon(item) { Owner = this }.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Opens InteractivemiBus directly for "miBus" names. For any other name it asks first, and
        /// only Yes opens it; No and Cancel do nothing.
        /// </summary>
        private void domiBus()
        {
            if (dataGrid1.SelectedItems != null && dataGrid1.SelectedItems.Count > 0)
            {
                var item = (dataGrid1.SelectedItem as GridRow);
                if (item.Service.StartsWith("miBus"))
                {
                    new InteractivemiBus(item) { Owner = this }.Show();
                }
                else
                {
                    MessageBoxResult result = MessageBox.Show("Is this a miBus?", "Unknown Device", MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Yes)
                    {
                        new InteractivemiBus(item) { Owner = this }.Show();
                    }
                }
            }
        }

        /// <summary>
        /// With more than one row selected, right-click goes straight to the settings dialog, which
        /// acts on every selected row. With one row it opens the "cmButton" context menu and gives
        /// each of its first three items a new SettingsCommand, so the menu must have at least
        /// three MenuItems.
        /// </summary>
        private void dataGrid1_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dataGrid1.SelectedItem == null)
            {
                return;
            }
            var selectedRow = (dataGrid1.SelectedItem as GridRow);
            if (dataGrid1.SelectedItems.Count > 1)
            {
                doSettings();
                return;
            }
            var cm = (this.FindResource("cmButton")) as ContextMenu;
            cm.PlacementTarget = sender as DataGridCell;
            (cm.Items[0] as MenuItem).DataContext = new SettingsCommand();
            (cm.Items[1] as MenuItem).DataContext = new SettingsCommand();
            (cm.Items[2] as MenuItem).DataContext = new SettingsCommand();
            cm.IsOpen = true;
        }

        /// <summary>
        /// One part of a multipart upload. Credentials holds base64 Basic-auth text, and an empty
        /// string means no Authorization header is added.
        /// </summary>
        public class UploadFile
        {
            public UploadFile()
            {
                ContentType = "application/octet-stream";
            }
            public string Name { get; set; }
            public string Filename { get; set; }
            public string ContentType { get; set; }
            public string Credentials { get; set; }
            public Stream Stream { get; set; }
        }

        /// <summary>
        /// Sends one form POST to the device over a raw TCP socket on the row's address and port. A
        /// port that is not numeric makes int.Parse throw. The reply text from GetResponse is not
        /// used; reading it only waits for the device to finish.
        /// </summary>
        public static void SendHTML(GridRow item, string body, string credentials, bool boot, string url)
        {
            using (var socket = CreateSocket(item.Address, int.Parse(item.Port)))
            {
                SendRequest(socket, item.Address, url, credentials, body);
                if(!boot)
                    GetResponse(socket);
                socket.Close();
            }
        }

        /// <summary>
        /// IPv4 TCP only. Connect(string, int) also accepts a host name. If the connection fails,
        /// the socket is closed and the original exception is rethrown to the caller's catch.
        /// </summary>
        private static Socket CreateSocket(string address, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(address, port);
            }
            catch
            {
                socket.Close();
                throw;
            }
            if (socket.Connected)
            {
                return socket;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the HTTP/1.1 request by hand. Content-Length uses body.Length, which counts
        /// characters; that equals the byte count here because the body is URL-encoded ASCII. For
        /// example, "Reboot=1" gives "Content-Length: 8".
        /// </summary>
        private static void SendRequest(Socket socket, string ip, string url, string creds, string body)
        {
            string requestHeader =
            "POST {0} HTTP/1.1\r\n" +
            "Host: {1}\r\n" +
            "Authorization: Basic {2}\r\n" +
            "Content-Type: application/x-www-form-urlencoded\r\n" +
            "Content-Length: {3}\r\n\r\n";
            string tmp = string.Format(requestHeader, url, ip, creds, body.Length);
            byte[] messageBytes = Encoding.ASCII.GetBytes(tmp + body);
            socket.Send(messageBytes);
        }

        /// <summary>
        /// Reads 256-byte chunks until Receive returns 0, which means the peer has closed the
        /// connection. It blocks the calling UI thread until then, and a device that keeps the
        /// connection open keeps it waiting.
        /// </summary>
        private static string GetResponse(Socket socket)
        {
            int bytes = 0;
            byte[] buffer = new byte[256];
            var sb = new StringBuilder();
            do
            {
                bytes = socket.Receive(buffer);
                sb.Append(Encoding.ASCII.GetString(buffer, 0, bytes));
            }
            while (bytes > 0);
            return sb.ToString();
        }

        /// <summary>
        /// Builds a multipart/form-data POST by hand and returns the response body as bytes. On any
        /// failure it shows a message box and returns null instead. Each file in files becomes one
        /// part: a boundary line, Content-Disposition, Content-Type and a blank line, then the data
        /// and a newline. A final boundary ending in "--" closes the body.
        /// </summary>
        public byte[] UploadFiles(string address, IEnumerable<UploadFile> files, string from, string to)
        {
            var request = WebRequest.Create(address);
            request.Method = "POST";
            // The boundary is made unique by the current tick count in hex. The header states it
            // without the leading "--", and the body lines use it with "--" added.
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", NumberFormatInfo.InvariantInfo);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            boundary = "--" + boundary;
            try
            {
                // Headers can no longer change once the request stream is open.
                foreach (var file in files)
                {
                    // If several files carry credentials, the last one sets the header.
                    if (file.Credentials.Length > 0)
                    {
                        request.Headers[HttpRequestHeader.Authorization] = "Basic " + file.Credentials;
                    }
                }
                // Opening the request stream fixes the headers, which is why Authorization is set
                // in a separate pass before this.
                using (var requestStream = request.GetRequestStream())
                {
                    foreach (var file in files)
                    {
                        // Write boundary.
                        byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                        requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                        // Write file content-disposition.
                        var contentDisposition = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"{2}",
                                file.Name, file.Filename, Environment.NewLine);
                        byte[] contentDispositionBytes = System.Text.Encoding.UTF8.GetBytes(contentDisposition);
                        requestStream.Write(contentDispositionBytes, 0, contentDispositionBytes.Length);

                        // Write file content-type.
                        var contentType = string.Format("Content-Type: {0}{1}{1}", file.ContentType, Environment.NewLine);
                        byte[] contentTypeBytes = System.Text.Encoding.ASCII.GetBytes(contentType);
                        requestStream.Write(contentTypeBytes, 0, contentTypeBytes.Length);
                        // Write file data.
                        if (Path.GetExtension(file.Filename).EndsWith("json"))
                        {
                            StreamReader sr = new StreamReader(file.Stream);
                            string tmp = sr.ReadToEnd();
                            tmp = tmp.Replace(from, to);
                            byte[] jsonBytes = System.Text.Encoding.Default.GetBytes(tmp);
                            requestStream.Write(jsonBytes, 0, jsonBytes.Length);
                            contentTypeBytes = System.Text.Encoding.ASCII.GetBytes(Environment.NewLine);
                            requestStream.Write(contentTypeBytes, 0, contentTypeBytes.Length);
                            continue;
                        }
                        // ReadBytes reads at most 524288 bytes (512 KiB); anything after that is
                        // not sent.
                        byte[] payload = new BinaryReader(file.Stream).ReadBytes(524288);
                        requestStream.Write(payload, 0, payload.Length);
                        contentTypeBytes = System.Text.Encoding.ASCII.GetBytes(Environment.NewLine);
                        requestStream.Write(contentTypeBytes, 0, contentTypeBytes.Length);
                    }

                    // Write trailer and close stream.
                    byte[] trailer = System.Text.Encoding.ASCII.GetBytes(boundary + "--");
                    requestStream.Write(trailer, 0, trailer.Length);
                }
                // GetResponse throws a WebException for a connection failure or an error status,
                // and the catch below reports it.
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var stream = new MemoryStream())
                {
                    responseStream.CopyTo(stream);
                    return stream.ToArray();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("For " + address + ":" + ex.Message);
                return null;
            }
        }

        private string GetLocalIPAddress()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var gatewayAddress = networkInterface.GetIPProperties().GatewayAddresses
                    .FirstOrDefault();
                if (gatewayAddress != null && !gatewayAddress.Address.ToString().Equals("0.0.0.0"))
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        foreach (var ipAddress in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ipAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                return ipAddress.Address.ToString();
                            }
                        }
                    }
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        private void btnConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid1.SelectedItem == null)
            {
                MessageBox.Show("Select a device");
                return;
            }
            var selectedRow = (dataGrid1.SelectedItem as GridRow);
            string filename;
            if (selectedRow.Service.StartsWith("miDome") || selectedRow.Service.StartsWith("miBus"))
            {
                filename = "dome_test.json";
            }
            else
            {
                filename = "position_test.json";
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                using (FileStream fs = File.Open(
                    filename, FileMode.Open))
                {
                    string URL = "http://" + selectedRow.Address + "/firmwareupdate.htm";
                    string username = "admin";
                    string password = "";
                    string credentials = Convert.ToBase64String(
                        System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    var files = new List<UploadFile> { new UploadFile
                    {
                        Name = "config",
                        Filename = filename,
                        ContentType = "application/octet-stream",
                        Stream = fs,
                        Credentials = credentials
                    } };
                    UploadFiles(URL, files, "192.168.4.10", GetLocalIPAddress());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("For IP:" + selectedRow.Address + ":" + ex.Message);
            }
            // Placed after the catch so the cursor is restored on both paths.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Runs "netsh advfirewall firewall show rule" for the given name and scans its output with
        /// all spaces removed. A rule counts when "Enabled:Yes" and "Protocol:TCP" both come before
        /// its "Action:Allow" line. For example, "Enabled: Yes", "Protocol: TCP", "Action: Allow"
        /// returns true. Each Action:Allow line clears both flags, so every rule is judged on its
        /// own lines. The method returns false when nothing matches or when netsh throws.
        /// </summary>
        private bool isFirewallEnabled(string ProductName)
        {
            ProcessStartInfo processStartInfo = null;
            string hasLine = string.Empty;
            try
            {
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    string anArguments = string.Format(
                        CultureInfo.InvariantCulture,
                        @"advfirewall firewall show rule name=""{0}""", (ProductName ?? string.Empty).Replace("\"", string.Empty));
                    processStartInfo = new ProcessStartInfo("netsh", anArguments);
                    p.StartInfo = processStartInfo;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.Start();
                    bool bActive = false;
                    bool tcpActive = false;
                    while ((hasLine = p.StandardOutput.ReadLine()) != null)
                    {
                        if (hasLine.Replace(" ", string.Empty) == "Enabled:Yes")
                        {
                            bActive = true;
                            continue;
                        }
                        if (hasLine.Replace(" ", string.Empty) == "Protocol:TCP")
                        {
                            tcpActive = true;
                            continue;
                        }
                        //if rule is blocking it still shows action allow and enabled, protocol, or split in range (privat, public)
                        if (hasLine.Replace(" ", string.Empty) == "Enabled:Block")
                        {
                            bActive = tcpActive = false;
                        }

                        if (hasLine.Replace(" ", string.Empty) == "Action:Allow")
                        {
                            if (bActive && tcpActive)
                            {
                                return true;
                            }
                            bActive = tcpActive = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Starts netsh to add an inbound allow rule for TCP local port 8080 on the private and
        /// public profiles, named after the process. It does not wait for netsh or read its output,
        /// so a failed add is not detected here; only a failure to start netsh shows a message.
        /// </summary>
        private void OpenFirewall(string ProductName)
        {
            ProcessStartInfo processStartInfo = null;
            try
            {
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    string anArguments = string.Format(
                        CultureInfo.InvariantCulture,
                        @"advfirewall firewall add rule name=""{0}"" dir=in action=allow enable=yes profile=private,public protocol=TCP localport=8080", (ProductName ?? string.Empty).Replace("\"", string.Empty));
                    processStartInfo = new ProcessStartInfo("netsh", anArguments);
                    p.StartInfo = processStartInfo;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = false;
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Left Shift is read at click time into a local that hides the static field, and its state
        /// is passed to the test window. Rows whose names start with "miDome" or "miBus" open Dome;
        /// all others open Position.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid1.SelectedItem == null)
            {
                MessageBox.Show("Select a device");
                return;
            }
            var selectedRow = (dataGrid1.SelectedItem as GridRow);
            bool ShiftDown = false;
            if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                ShiftDown = true;
            }
            if (selectedRow.Service.StartsWith("miDome") || selectedRow.Service.StartsWith("miBus"))
            {
                new Dome(ShiftDown, selectedRow).Show();
            }
            else
            {
                new Position(ShiftDown, selectedRow).Show();
            }
        }

        /// <summary>
        /// Posts "Reset=1" as a form to the device's /firmwareupdate.htm with Basic auth for
        /// "admin" and an empty password. Any WebException, whether a connection failure or an
        /// error status, is ignored, so the user gets no message either way.
        /// </summary>
        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid1.SelectedItem == null)
            {
                MessageBox.Show("Select a device");
                return;
            }
            var selectedRow = (dataGrid1.SelectedItem as GridRow);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            using (var client = new WebClient())
            {
                var values = new System.Collections.Specialized.NameValueCollection();
                values.Add("Reset", "1");

                string URL = "http://" + selectedRow.Address + "/firmwareupdate.htm";
                string username = "admin";
                string password = "";
                string credentials = Convert.ToBase64String(
                    System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + credentials;
                try
                {
                    client.UploadValues(URL, "POST", values);
                }
                catch (WebException)
                {
                }
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Toggles scanning. When stopped (scanCount 0), it clears the grid, sets 5 refreshes, or
        /// unlimited (-1) if left Shift is held, and restarts the timer. resetList is not reset, so
        /// the first refresh comes when the remaining countdown runs out. When running, it stops
        /// the timer and sets scanCount to 0 so the next click starts again.
        /// </summary>
        private void btnScan_Click(object sender, RoutedEventArgs e)
        {
            if (scanCount == 0)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    scanCount = -1;
                }
                else
                {
                    scanCount = 5;
                }
                gridlist.Clear();
                btnScan.Content = "Stop Scan For Changes";
                dispatcherTimer.Start();
            }
            else
            {
                dispatcherTimer.Stop();
                scanCount = 0;
                btnScan.Content = "Start Scan For Changes";
            }
        }
    }
}
