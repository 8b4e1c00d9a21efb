/*
 * Shows a window that, once loaded, serves HTTP on port 8080 from a background thread and lists
 * the sensor ID and event type of each record a device posts. The constructor sets the title and
 * the delay flag, Window_Loaded creates the listener and starts the thread, and Window_Closing
 * stops the listener, which makes the blocking GetContext throw and so ends the thread through the
 * catch.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

namespace TelviLor
{
    /// <summary>
    /// Interaction logic for Position.xaml. It lists the events a device posts to port 8080.
    /// </summary>
    public partial class Position : Window
    {
        HttpListener listener;
        /// <summary>
        /// Read from the listener thread. It is set once in the constructor.
        /// </summary>
        bool delay;

        public Position(bool delay, MainWindow.GridRow item)
        {
            this.delay = delay;

            InitializeComponent();

            // With delay true and service "X", the title becomes "Position Test with 60s
            // Delay/Error X"; otherwise the service is appended to the title that
            // InitializeComponent set.
            if (delay)
            {
                this.Title = "Position Test with 60s Delay/Error";
            }
            this.Title = this.Title + " " + item.Service;
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listener = new HttpListener();
            Thread thread = new Thread(new ThreadStart(ProcessRequest));
            thread.Start();
        }

        /// <summary>
        /// Receives the device's event posts as Dome.Worker.ProcessRequest does, until Stop makes
        /// GetContext throw.
        /// </summary>
        private void ProcessRequest()
        {
            try
            {
                listener.Prefixes.Add("http://*:8080/");
                listener.Start();

                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                    JavaScriptSerializer ser = new JavaScriptSerializer();

                    // One body may carry several records, one per CRLF-separated line; blank lines
                    // are dropped.
                    foreach (string s in reader.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Dome.Worker.jsonRecord jr = Dome.Worker.ReadRecord(ser, s);
                        if (jr != null && jr.SensorID != null && jr.EventType != null)
                        {
                            // Controls belong to the UI thread, so the add is marshalled there,
                            // and Invoke waits until it is done.
                            Dispatcher.Invoke(new Action(() => lstEvents.Items.Add(jr.SensorID + " " + jr.EventType)));
                        }
                    }

                    // The reply goes out only after every line of the request has been read, with
                    // the delay flag passed on.
                    Dome.Worker.Reply(ctx, delay);
                }
                listener.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            listener.Stop();
        }
    }
}
