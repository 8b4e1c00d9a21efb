/*
 * Colors an address string for WPF binding: light green when it parses as an IP address inside the
 * IPv4 subnet of a local Ethernet or Wi-Fi interface that has a gateway, red otherwise. Convert
 * parses the value and asks IsInSubnet, which walks the machine's interfaces and compares masked
 * addresses. The conversion is one-way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Data;
using System.Windows.Media;

namespace TelviLor
{
    public class StringToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Returns true on the first interface address whose subnet contains the input. Any
        /// exception during the walk is swallowed and reported as false.
        /// </summary>
        public static bool IsInSubnet(IPAddress ipIn)
        {
            try
            {
                foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only the first listed gateway of each interface is checked.
                    var gateway_address = item.GetIPProperties().GatewayAddresses.FirstOrDefault();
                    // Interfaces without a gateway, or with the unspecified gateway, are skipped.
                    if (gateway_address != null && !gateway_address.Address.ToString().Equals("0.0.0.0"))
                    {
                        if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    if ((ipIn.Address & ip.IPv4Mask.Address) == (ip.Address.Address & ip.IPv4Mask.Address)) return (true);
                    }
                }
            }
            catch
            {
            }
            // Reached when no interface matched or the walk threw.
            return (false);
        }

        /// <summary>
        /// A new brush is built on every call.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or unparsable value counts as not local.
            Brush brush = new SolidColorBrush(IPAddress.TryParse(value as string, out IPAddress ip) && IsInSubnet(ip)?Colors.LightGreen:Colors.Red);
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Edits never flow back from the brush to the address.
            throw new NotSupportedException();
        }
    }
}
