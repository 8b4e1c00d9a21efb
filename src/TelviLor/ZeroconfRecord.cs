/*
 * Carries a name, IP address, host, port and service, all as strings, in an EventArgs so a record
 * can be passed as event data.
 */
using System;

namespace TelviLor
{
    public class ZeroconfRecord : EventArgs
    {
        public String Name { get; set; }
        public String IPAddress { get; set; }
        public String Host { get; set; }
        public String Port { get; set; }
        public String Service { get; set; }

        /// <summary>
        /// Example: with only Name a and IPAddress b set, the result is Name:a IP:b Host: Port:
        /// Service:.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Name:{0} IP:{1} Host:{2} Port:{3} Service:{4}", Name, IPAddress, Host, Port, Service);
        }
    }
}
