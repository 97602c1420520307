/*
 * Lists the serial ports that Windows knows, through WMI: the Win32_PnPEntity objects of the Ports
 * class. FriendlyName is the entity's Name, such as "USB Serial OFD (COM3)", and PortName the text
 * inside its last parentheses ("COM3").
 */
namespace MSer2Ofd
{
    using System;
    using System.Collections.Generic;
    using System.Management;

    public class UsbSerialPort
    {
        public String PortName { get; private set; }
        public String FriendlyName { get; private set; }

        public static List<UsbSerialPort> GetPorts ()
        {
            List<UsbSerialPort> ports = new List<UsbSerialPort> ();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher ("root\\CIMV2",
                "SELECT Name FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                foreach (ManagementBaseObject entity in searcher.Get ())
                {
                    String name = entity ["Name"] as String;
                    Int32 open = name == null ? -1 : name.LastIndexOf ('(');
                    Int32 close = open < 0 ? -1 : name.LastIndexOf (')');
                    if (close > open)
                    {
                        ports.Add (new UsbSerialPort { FriendlyName = name, PortName = name.Substring (open + 1, close - open - 1) });
                    }
                }
            }
            return ports;
        }
    }
}
