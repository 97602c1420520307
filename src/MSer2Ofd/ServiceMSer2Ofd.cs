/*
 * Runs as a Windows service that keeps one serial-to-network bridge for each USB serial port whose
 * friendly name contains " OFD ". On start it registers WMI watchers for USB hub creation and
 * deletion, then scans the ports already present. Insertion events rescan and attach new ports;
 * deletion events detach bridges whose ports have disappeared. The dictionary keyed by port name
 * is the state all these paths read and change, and it is emptied on stop. Whenever a bridge
 * reports a TCP connection change, every current connection is written to a named memory-mapped
 * file.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;
using System.Management;


namespace MSer2Ofd
{
    public class ServiceMSer2Ofd : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// The removal watcher; the insertion watcher is kept in wInsert. Both are stopped on stop.
        /// </summary>
        private ManagementEventWatcher w;
        private ManagementEventWatcher wInsert;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Maps a port name such as "COM3" to its running bridge; a name appears at most once,
        /// because AttachComPort skips names already present.
        /// </summary>
        private Dictionary<string, ruSingleSer2Network> ruSerialPortList = new Dictionary<string, ruSingleSer2Network>();
        /// <summary>
        /// Held by every path that reads or changes ruSerialPortList: the scan on start, the USB
        /// event handlers on their worker threads, stop, and the connection-change handler.
        /// </summary>
        private readonly object ruSerialPortListLock = new object();

        public ServiceMSer2Ofd()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            Logger.logConfigure(true);
            Logger.logger.Info(string.Format("Service started  -  Ver. {0}", ver));

            ruSerialPortList = new Dictionary<string, ruSingleSer2Network>();

            // The watchers are registered before the initial scan, so a device plugged in during
            // the scan still raises an event that rescans.
            this.StartOfdSerialMonitor();
        }

        protected override void OnStop()
        {
            wInsert?.Stop();
            w?.Stop();
            lock (ruSerialPortListLock)
            {
                this.RemoveAllOfdSerials();
            }
            Logger.logger.Info("Service stopped");
        }

        public void StartOfdSerialMonitor()
        {
            this.AddInsertUSBHandler();
            this.AddRemoveUSBHandler();

            lock (ruSerialPortListLock)
            {
                this.UpdateComPorts();
            }
        }

        public void AddRemoveUSBHandler()
        {
            ManagementScope oScope = new ManagementScope("root\\CIMV2");
            oScope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery oQuery = new WqlEventQuery();
                oQuery.EventClassName = "__InstanceDeletionEvent";
                // WMI polls for deletions every 3 seconds, so a removal can be reported up to 3
                // seconds late.
                oQuery.WithinInterval = new TimeSpan(0, 0, 3);
                // Any USB hub instance matches this condition, not only serial devices, so the
                // handler re-checks the actual port list rather than trusting the event.
                oQuery.Condition = @"TargetInstance ISA 'Win32_USBHub'";

                w = new ManagementEventWatcher(oScope, oQuery);
                w.EventArrived += new EventArrivedEventHandler(this.USBRemoved);
                w.Start();

            }
            catch (Exception ex)
            {
                Logger.logger.Error(ex.Message);
                if (w != null)
                {
                    w.Stop();
                }
            }
        }

        private void AddInsertUSBHandler()
        {
            ManagementScope oScope = new ManagementScope("root\\CIMV2");
            oScope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery oQuery = new WqlEventQuery();
                oQuery.EventClassName = "__InstanceCreationEvent";
                oQuery.WithinInterval = new TimeSpan(0, 0, 3);
                oQuery.Condition = @"TargetInstance ISA 'Win32_USBHub'";

                wInsert = new ManagementEventWatcher(oScope, oQuery);
                wInsert.EventArrived += new EventArrivedEventHandler(this.USBAdded);
                wInsert.Start();
            }
            catch (Exception ex)
            {
                Logger.logger.Error(ex.Message);
                if (wInsert != null)
                {
                    wInsert.Stop();
                }
            }
        }


        private void USBAdded(object sender, EventArgs e)
        {
            Logger.logger.Info("A USB device inserted");
            
            // A full rescan is repeated for each event; ports that are already bridged are skipped
            // by AttachComPort.
            lock (ruSerialPortListLock)
            {
                this.UpdateComPorts();
            }
        }

        public void USBRemoved(object sender, EventArgs e)
        {
            Logger.logger.Info("A USB device removed");
            lock (ruSerialPortListLock)
            {
                this.RemoveUninstalledComPorts();
            }
        }


        private void UpdateComPorts()
        {
            foreach (UsbSerialPort _port in UsbSerialPort.GetPorts())
            {
                // The spaces make the match require "OFD" as a separate, case-sensitive word in
                // the friendly name.
                if (_port.FriendlyName.Contains(" OFD "))
                {
                    this.AttachComPort(_port.PortName);
                }
            }
        }

        private void RemoveAllOfdSerials()
        {
            // Each pass detaches the first entry, and DetachComPort removes that entry, so the
            // count falls by one per pass; if an entry were not removed, this loop would never
            // end.
            while (ruSerialPortList.Count() > 0)
            {
                var element = ruSerialPortList.First();
                this.DetachComPort(element.Key);
            }
        }

        private void RemoveUninstalledComPorts()
        {
            List<string> _installedUsbComPorts = new List<string>();
            List<string> _nonExistedUsbComPorts = new List<string>();

            foreach (UsbSerialPort _port in UsbSerialPort.GetPorts())
            {
                if (_port.FriendlyName.Contains(" OFD "))
                    _installedUsbComPorts.Add(_port.PortName);
            }

            foreach (var item in ruSerialPortList)
            {
                if (_installedUsbComPorts.Contains(item.Key) == false)
                {
                    _nonExistedUsbComPorts.Add(item.Key);
                }
            }

            // Names are collected first and detached afterwards, because removing entries while
            // enumerating ruSerialPortList would throw.
            foreach (var portName in _nonExistedUsbComPorts)
            {
                
                this.DetachComPort(portName);
            }

        }

        /// <summary>
        /// Handles ruSingleSer2Network.EventNotifierTcpConnectionChange
        /// </summary>
        private void OnTcpConnectionChange(bool conn)
        {
            // The flag is not used; the whole list is rebuilt from every bridge on each change,
            // and it stays empty when there are no connections.
            string connectedPorts = string.Empty;

            MappedFileIPC mfIPC = new MappedFileIPC();
            mfIPC.MappedFileCreate("MSer2Ofd_mappedfile");

            lock (ruSerialPortListLock)
            {
                foreach (var item in ruSerialPortList)
                {
                    foreach (var tm in item.Value.GetConnectionsInfo)
                    {
                        connectedPorts += String.Format("{0}|{1}:{2:0},", item.Key, tm.ipAddress, tm.ipPort);
                    }
                }
            }

            mfIPC.MappedFileWriteString(connectedPorts);

        }

        private bool AttachComPort(string portName)
        {
            Logger.logger.Info("AttachComPort " + portName);

            foreach (var item in ruSerialPortList)
            {
                if (item.Key == portName)
                {
                    Logger.logger.Info("Already present");
                    return false;
                }
            }

            ruSingleSer2Network _singleSer2Network = new ruSingleSer2Network();
            // The handler is set and the bridge added to the dictionary before the channel starts,
            // so a connection change reported during start finds its port already listed.
            _singleSer2Network.SetEventHandlerTcpConnectionChange(this.OnTcpConnectionChange);

            ruSerialPortList.Add(portName, _singleSer2Network);

            _singleSer2Network.StartSerialChannel(portName);

            Logger.logger.Info("Done");

            return true;
        }

        private bool DetachComPort(string portName)
        {

            Logger.logger.Info("DetachComPort " + portName);
            foreach (var item in ruSerialPortList)
            {

                if (item.Key == portName)
                {
                    Logger.logger.Info("Removing " + portName);
                    item.Value.StopSerialChannel();
                    // Returning right after the removal means the enumerator is never advanced
                    // past a changed dictionary.
                    ruSerialPortList.Remove(portName);
                    Logger.logger.Info("Done");
                    return true;
                }
            }

            return false;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "MSer2Ofd";
        }
    }
}
