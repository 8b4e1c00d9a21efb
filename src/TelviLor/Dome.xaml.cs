/*
 * Runs a test window that listens for HTTP posts on port 8080 and ticks on-screen boxes as sensor
 * events arrive. Window_Loaded starts Worker.ProcessRequest on its own thread. Each request body
 * is split into lines, and ReadRecord turns each line into a record. The record's SensorID prefix
 * and suffix pick which check boxes and labels change, through a synchronous Invoke on the UI
 * dispatcher. After each record the window checks every check box and enables Done once all are
 * ticked. Reply then answers the request, and Window_Closing calls Stop to end the listener loop.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace TelviLor
{
    /// <summary>
    /// Interaction logic for Dome.xaml
    /// </summary>
    public partial class Dome : Window
    {
        /// <summary>
        /// Owns the listener and the pendant colour timer for one Dome. ProcessRequest runs on a
        /// worker thread while the window handlers and the timer run on the UI thread, so every
        /// change to the window is routed through a dispatcher.
        /// </summary>
        public class Worker
        {
            /// <summary>
            /// The window whose controls are updated; Reply also reads its delay flag through this
            /// reference.
            /// </summary>
            Dome win;
            /// <summary>
            /// Dispatcher of the thread that created the window, captured in Window_Loaded; the
            /// listener thread uses it to run UI updates and wait for them.
            /// </summary>
            System.Windows.Threading.Dispatcher UIDispatcher;
            /// <summary>
            /// Assigned inside ProcessRequest on the worker thread and stopped by Stop from the UI
            /// thread, so it is null until the worker thread reaches the using statement.
            /// </summary>
            HttpListener listener;
            /// <summary>
            /// Null until the first pendant event; created, started and replaced only on the UI
            /// thread inside the Invoke callback.
            /// </summary>
            DispatcherTimer clearColourTimer;
            /// <summary>
            /// Stores only the references; nothing listens until ProcessRequest runs.
            /// </summary>
            public Worker(Dome context, Dispatcher dispatcher)
            {
                win = context;
                this.UIDispatcher = dispatcher;
            }

            /// <summary>
            /// Fires six seconds after the latest pendant event and turns the pendant label from
            /// YellowGreen back to black. Stopping first makes it fire once instead of every six
            /// seconds.
            /// </summary>
            private void clearColourTimer_Tick(object sender, EventArgs e)
            {
                this.clearColourTimer.Stop();

                // The Tick already runs on the UI thread; this queues the colour change as a later
                // work item instead of running it inline.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.win.chkPend1.Foreground = new SolidColorBrush(Colors.Black);
                }));
            }
            /// <summary>
            /// Blocks its thread for the life of the window. Any exception outside the reply,
            /// including the one GetContext throws once Stop is called, ends the loop and is only
            /// written to the console.
            /// </summary>
            public void ProcessRequest()
            {
                try
                {
                    // The using block disposes the listener when the loop ends, whether normally
                    // or by an exception.
                    using (listener = new HttpListener())
                    {
                        // The wildcard host matches requests on port 8080 under any host name. On
                        // Windows such a prefix generally needs administrator rights or a URL
                        // reservation; without them Start throws and the catch below ends the
                        // method.
                        listener.Prefixes.Add("http://*:8080/");
                        listener.Start();

                        // Requests are handled one at a time. While Reply sleeps in delay mode,
                        // later posts wait until GetContext is called again.
                        while (listener.IsListening)
                        {
                            // Blocks until a request arrives, or throws once the listener is
                            // stopped.
                            HttpListenerContext ctx = listener.GetContext();
                            HttpListenerRequest req = ctx.Request;

                            // The whole body is read in one go, decoded with the encoding the
                            // request declares.
                            StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding);
                            JavaScriptSerializer ser = new JavaScriptSerializer();

                            // A body of two JSON objects separated by CRLF gives two lines,
                            // handled in order, and blank lines are dropped. A body that uses bare
                            // LF separators stays a single line.
                            foreach (string s in reader.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // A line that no shape can parse is skipped, but the request is
                                // still answered.
                                jsonRecord jr = ReadRecord(ser, s);

                                if (jr != null)
                                {
                                    // Invoke waits for the UI work to finish, so records change
                                    // the window in the order they arrived, and the reply is sent
                                    // only after all of them are shown.
                                    UIDispatcher.Invoke(new Action(() =>
                                    {
                                        // A record without an ID or event type changes no box but
                                        // still runs the completion check below.
                                        if (jr.SensorID != null && jr.EventType != null)
                                        {
                                            // IDs are routed by prefix: Pe- goes to the pendant
                                            // box, Di- to the button panel, and any other prefix
                                            // to the device boxes.
                                            if (jr.SensorID.StartsWith("Pe-"))
                                            {
                                                // Example: SensorID Pe-12 shows as Pendant 12.
                                                win.chkPend1.Content = "Pendant " + jr.SensorID.Substring(3);
                                                this.win.chkPend1.Foreground = new SolidColorBrush(Colors.YellowGreen);
                                                win.chkPend1.IsChecked = true;
                                                // The timer is created here on the UI thread, so its
                                                // Tick runs on the UI dispatcher. Each pendant event
                                                // stops the last timer and creates a fresh one.
                                                this.clearColourTimer?.Stop();
                                                this.clearColourTimer = new System.Windows.Threading.DispatcherTimer();
                                                this.clearColourTimer.Tick += new EventHandler(clearColourTimer_Tick);
                                                this.clearColourTimer.Interval = new TimeSpan(0, 0, 6);
                                                this.clearColourTimer.Start();
                                            }
                                            else if (!jr.SensorID.StartsWith("Di-"))
                                            {
                                                // An Alarm, or any event type beginning with
                                                // Contact, writes the ID and event type into the
                                                // device box in red, for example Tx-7 Alarm.
                                                if (jr.EventType.Equals("Alarm") || jr.EventType.StartsWith("Contact"))
                                                {
                                                    win.chkDev.Content = jr.SensorID + " " + jr.EventType;
                                                    win.chkDev.IsChecked = true;
                                                    win.chkDev.Foreground = new SolidColorBrush(Colors.Red);
                                                }
                                                else if (jr.EventType.StartsWith("Contact"))
                                                {
                                                    win.chkDev.Content = jr.SensorID + " C" + jr.EventType[7];
                                                    win.chkDev.IsChecked = true;
                                                    win.chkDev.Foreground = new SolidColorBrush(Colors.Red);
                                                }
                                                else if (jr.EventType.Equals("Normal"))
                                                {
                                                    // Normal ticks the separate cancel box and turns the
                                                    // device box text back to black, leaving its content
                                                    // as it was.
                                                    win.chkDevCan.Content = jr.SensorID + " Cancel";
                                                    win.chkDevCan.IsChecked = true;
                                                    win.chkDev.Foreground = new SolidColorBrush(Colors.Black);
                                                }
                                            }
                                            else
                                            {
                                                /* test supervision */
                                                if (jr.EventType.Equals("Supervision"))
                                                {
                                                    // Each supervision event toggles the colour: the
                                                    // first turns the box DeepPink, the next turns it
                                                    // back to black, the third pink again. A foreground
                                                    // that is not a SolidColorBrush counts as not pink.
                                                    win.chkSuperv.IsChecked = true;
                                                    SolidColorBrush supervBrush = win.chkSuperv.Foreground as SolidColorBrush;
                                                    if (supervBrush == null || supervBrush.Color != Colors.DeepPink)
                                                    {
                                                        win.chkSuperv.Foreground = new SolidColorBrush(Colors.DeepPink);
                                                    }
                                                    else
                                                    {
                                                        win.chkSuperv.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                }

                                                // Suffixes are tried from A1 to A5, then B1 to B5,
                                                // and only the first match applies. For the suffixes
                                                // that test it, an event type ending in Normal is a
                                                // restore and any other type is active.
                                                if (jr.SensorID.EndsWith("A1"))
                                                {
                                                    win.chkBtn1.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn1.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDA1.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn1.Foreground = new SolidColorBrush(Colors.Red);
                                                        win.txtLEDA1.Foreground = new SolidColorBrush(Colors.Red);
                                                        // Only active events on A1 to A4 set the relay
                                                        // label, red for A1 and A3 and black for A2 and A4.
                                                        // Restores and the B group leave it unchanged.
                                                        win.txtRelay.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("A2"))
                                                {
                                                    win.chkBtn2.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn2.Foreground = new SolidColorBrush(Colors.Black);
                                                        // A1 and A2 share the LEDA1 label, and A3 and A4
                                                        // share LEDA2, so whichever button of a pair
                                                        // reported last sets the label's colour.
                                                        win.txtLEDA1.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.txtLEDA1.Foreground = new SolidColorBrush(Colors.Red);
                                                        win.txtRelay.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.chkBtn2.Foreground = new SolidColorBrush(Colors.LightGreen);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("A3"))
                                                {
                                                    win.chkBtn3.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn3.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDA2.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn3.Foreground = new SolidColorBrush(Colors.Blue);
                                                        win.txtLEDA2.Foreground = new SolidColorBrush(Colors.Red);
                                                        win.txtRelay.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("A4"))
                                                {
                                                    win.chkBtn4.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn4.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDA2.Foreground = new SolidColorBrush(Colors.Black);
                                                        // A restore on A4 also ticks the A5 box.
                                                        win.chkBtn5.IsChecked = true;
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn4.Foreground = new SolidColorBrush(Colors.White);
                                                        win.txtLEDA2.Foreground = new SolidColorBrush(Colors.Red);
                                                        win.txtRelay.Foreground = new SolidColorBrush(Colors.Black);
                                                    }

                                                }
                                                else if (jr.SensorID.EndsWith("A5"))
                                                {
                                                    win.chkBtn5.IsChecked = true;
                                                    // A5 resets all six A-group button and LED
                                                    // foregrounds to black whatever its event type, and
                                                    // one brush instance is shared by all six.
                                                    win.txtLEDA1.Foreground = win.txtLEDA2.Foreground = win.chkBtn1.Foreground = win.chkBtn2.Foreground = win.chkBtn3.Foreground = win.chkBtn4.Foreground = new SolidColorBrush(Colors.Black);
                                                }
                                                else if (jr.SensorID.EndsWith("B1"))
                                                {
                                                    // The B group repeats the A group's pattern with
                                                    // LEDB1 and LEDB2, and it never touches the relay
                                                    // label.
                                                    win.chkBtn6.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn6.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDB1.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn6.Foreground = new SolidColorBrush(Colors.Red);
                                                        win.txtLEDB1.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("B2"))
                                                {
                                                    win.chkBtn7.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn7.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDB1.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn7.Foreground = new SolidColorBrush(Colors.LightGreen);
                                                        win.txtLEDB1.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("B3"))
                                                {
                                                    win.chkBtn8.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn8.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDB2.Foreground = new SolidColorBrush(Colors.Black);
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn8.Foreground = new SolidColorBrush(Colors.Blue);
                                                        win.txtLEDB2.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("B4"))
                                                {
                                                    win.chkBtn9.IsChecked = true;
                                                    if (jr.EventType.EndsWith("Normal"))
                                                    {
                                                        win.chkBtn9.Foreground = new SolidColorBrush(Colors.Black);
                                                        win.txtLEDB2.Foreground = new SolidColorBrush(Colors.Black);
                                                        // A restore on B4 also ticks the B10 box, the same
                                                        // way A4 ticks A5.
                                                        win.chkBtn10.IsChecked = true;
                                                    }
                                                    else
                                                    {
                                                        win.chkBtn9.Foreground = new SolidColorBrush(Colors.White);
                                                        win.txtLEDB2.Foreground = new SolidColorBrush(Colors.Red);
                                                    }
                                                }
                                                else if (jr.SensorID.EndsWith("B5"))
                                                {
                                                    win.chkBtn10.IsChecked = true;
                                                    // B5 resets all six B-group button and LED
                                                    // foregrounds to black whatever its event type.
                                                    win.txtLEDB1.Foreground = win.txtLEDB2.Foreground = win.chkBtn6.Foreground = win.chkBtn7.Foreground = win.chkBtn8.Foreground = win.chkBtn9.Foreground = new SolidColorBrush(Colors.Black);
                                                }
                                            }
                                        }

                                        // Runs after every record, even one that changed nothing,
                                        // so Done is enabled in the same update that ticks the
                                        // last box.
                                        bool allChecked = true;
                                        /* enable done button */
                                        foreach (CheckBox c in VisualTreeWalker.GetVisualChildren<CheckBox>(win))
                                        {
                                            // Every CheckBox the walker yields must be ticked,
                                            // including the device, cancel and supervision boxes.
                                            // An unchecked or indeterminate box, whose IsChecked
                                            // is null, keeps Done disabled.
                                            if (c != null)
                                            {
                                                if (c.IsChecked != true)
                                                {
                                                    allChecked = false;
                                                }
                                            }
                                        }
                                        if (allChecked)
                                        {
                                            // Once enabled, Done is not disabled again by this
                                            // code.
                                            win.btnDone.IsEnabled = true;
                                        }
                                    }));
                                }
                            }

                            // Sent once per request, after all its lines, even when none of them
                            // parsed.
                            Reply(ctx, win.delay);
                        }
                        // Reached only if IsListening turns false without GetContext throwing.
                        listener.Close();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            /// <summary>
            /// Reads one line of a posted body as one of the record shapes below. It gives null when
            /// no shape parses.
            /// </summary>
            public static jsonRecord ReadRecord(JavaScriptSerializer ser, string s)
            {
                /* get RAW json, may enclosed between [ and ] */
                string x = "";
                try
                {
                    // Example: the line [{"SensorID":"Di-A1","EventType":"Normal"}, loses its
                    // brackets and trailing comma and becomes one plain object. Every bracket
                    // anywhere in the line is removed.
                    x = s.Replace("[", "");
                    x = x.Replace("]", "");
                    x = x.Replace("},", "}");
                }
                catch (Exception)
                {
                }

                /* test alarm */
                jsonRecord jr = null;
                jsonRecord2 jr2 = null;
                jsonRecord3 jr3 = null;
                try
                {
                    // Each shape is tried on its own and any parse error is swallowed, so a line
                    // that fits no shape leaves all three null.
                    jr = ser.Deserialize<jsonRecord>(x);
                }
                catch (Exception)
                {
                }
                try
                {
                    jr2 = ser.Deserialize<jsonRecord2>(x);
                }
                catch (Exception)
                {
                }
                try
                {
                    jr3 = ser.Deserialize<jsonRecord3>(x);
                }
                catch (Exception)
                {
                }
                // The other shapes are used only when the first shape fails. Only
                // SensorID and EventType are copied because nothing else is read
                // by the callers.
                if (jr == null && jr2 != null)
                {
                    jr = new jsonRecord();
                    jr.SensorID = jr2.SensorID;
                    jr.EventType = jr2.EventType;
                }
                // When the second and third shapes both parse, the second wins, because jr is no
                // longer null here.
                if (jr == null && jr3 != null)
                {
                    jr = new jsonRecord();
                    jr.SensorID = jr3.SensorID;
                    jr.EventType = jr3.EventType;
                }
                // A null result makes ProcessRequest skip the line.
                return jr;
            }

            /// <summary>
            /// Replies to one posted request, after 60 seconds and about half the time with 500 in
            /// delay mode.
            /// </summary>
            public static void Reply(HttpListenerContext ctx, bool delay)
            {
                if (delay)
                {
                    // Sleeps the listener thread itself, so no other request is read during these
                    // 60 seconds.
                    Thread.Sleep(60000);
                }

                Byte[] buf;
                // A new Random is made for each reply. Next(2) gives 0 or 1, so in delay mode a
                // 500 is as likely as a 200.
                Random rnd = new Random();
                if (rnd.Next(2) == 1 && delay)
                {
                    buf = Encoding.UTF8.GetBytes("Internal Server Error");
                    ctx.Response.StatusCode = 500;
                }
                else
                {
                    // Without delay the reply is always 200 with the two-byte body OK.
                    buf = Encoding.UTF8.GetBytes("OK");
                    ctx.Response.StatusCode = 200;
                }
                // With an explicit length and keep-alive off, each reply ends its
                // connection, so every event batch arrives on a new request. A sender that has
                // gone away loses its reply, and the listener goes on.
                try
                {
                    ctx.Response.KeepAlive = false;
                    ctx.Response.ContentLength64 = buf.Length;
                    Stream respStream = ctx.Response.OutputStream;
                    respStream.Write(buf, 0, buf.Length);
                    // Closing the response sends it, and the context is not used after this.
                    respStream.Close();
                    ctx.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            /// <summary>
            /// Called from Window_Closing on the UI thread. Stopping the listener makes the blocked
            /// GetContext on the worker thread throw, which ends ProcessRequest. Any exception
            /// here, including one raised while listener is still null, is only written to the
            /// console.
            /// </summary>
            public void Stop()
            {
                try
                {
                    listener.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            /// <summary>
            /// First record shape. JavaScriptSerializer fills a property only when its name matches
            /// a JSON key.
            /// </summary>
            public class jsonRecord
            {
                public string BaseName { get; set; }
                public string Description { get; set; }
                public string EventType { get; set; }
                public string SensorID { get; set; }
                public int AntennaInt { get; set; }
                public int PendantRxLevel { get; set; }
                public bool LowBattery { get; set; }
                public string TimeStamp { get; set; }
            }

            /// <summary>
            /// Second shape, with LastAntenna and LastBase in place of AntennaInt and
            /// PendantRxLevel.
            /// </summary>
            public class jsonRecord2
            {
                public string BaseName { get; set; }
                public string Description { get; set; }
                public string EventType { get; set; }
                public string SensorID { get; set; }
                public int LastAntenna { get; set; }
                public string LastBase { get; set; }
                public bool LowBattery { get; set; }
                public string TimeStamp { get; set; }
            }

            /// <summary>
            /// Third shape: the same as the first, plus CtrlType.
            /// </summary>
            public class jsonRecord3
            {
                public string BaseName { get; set; }
                public string Description { get; set; }
                public string EventType { get; set; }
                public string SensorID { get; set; }
                public int AntennaInt { get; set; }
                public int PendantRxLevel { get; set; }
                public bool LowBattery { get; set; }
                public string TimeStamp { get; set; }
                public string CtrlType { get; set; }
            }
        }
        /// <summary>
        /// Created in Window_Loaded; Window_Closing calls Stop on it.
        /// </summary>
        Worker wrk;
        /// <summary>
        /// Set once in the constructor, before the worker thread starts, and then read by that
        /// thread in Reply.
        /// </summary>
        bool delay;

        /// <summary>
        /// The item supplies the Service appended to the title. In delay mode the XAML title is
        /// replaced first, so the delay and error behaviour is visible.
        /// </summary>
        public Dome(bool delay, MainWindow.GridRow item)
        {
            this.delay = delay;
            
            InitializeComponent();
            
            if (delay)
            {
                this.winDome.Title = "miDome/miBus Test with 60s Delay/Error";
            }
            // Example: with Service X, the title becomes the current title, a space, then X.
            this.winDome.Title = this.winDome.Title + " " + item.Service;
        }

        /// <summary>
        /// Can only be clicked after every check box has been ticked.
        /// </summary>
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Done starts disabled whatever the XAML sets.
            btnDone.IsEnabled = false;
            // Loaded runs on the UI thread, so CurrentDispatcher here is the window's own
            // dispatcher.
            wrk = new Worker(this, System.Windows.Threading.Dispatcher.CurrentDispatcher);
            // New threads are foreground by default, so the process keeps running until
            // ProcessRequest returns.
            Thread thread = new Thread(new ThreadStart(wrk.ProcessRequest));
            thread.Start();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Makes the worker's blocked GetContext throw so that its thread can finish.
            wrk.Stop();
        }
    }
}
