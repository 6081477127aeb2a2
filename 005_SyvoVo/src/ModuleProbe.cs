/*
 * Extension methods on Util that classify the attached module through WMI and the MBN interface
 * manager, and that start or stop processes by name. GetModuleMode tries MBIM first: it walks the
 * MBN interfaces for one whose network adapter belongs to the module's USB device. Only when none
 * matches does it look for the RmNet device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using CommandQ;
using MbnApi;

namespace SyvoVo
{
    /// <summary>
    /// The service's module and process checks, on CommandQ's Util.
    /// </summary>
    static class ModuleProbe
    {
        /// <summary>
        /// Mbim when an MBN interface (the given one, else the first the manager lists) is the
        /// module's connected MBIM adapter, with that interface as objInterface; RmNet when only
        /// the module's RmNet device is present; else NoModule.
        /// </summary>
        public static SyvoVo.ModuleMode GetModuleMode(this Util util, out object objInterface, IMbnInterface mbnInterface = null)
        {
            objInterface = null;
            string modemId = Declaration._settings.Hwid.ModemDeviceId;
            // The device ID is cut before its interface part, so "ABC&MI_03" gives "ABC" and the
            // adapter query matches any interface of the same USB device; an ID without "&MI_" is
            // used whole.
            string usbId = modemId.Contains("&MI_") ? modemId.Substring(0, modemId.IndexOf("&MI_")) : modemId;
            try
            {
                // A failure while listing interfaces is caught below, so the RmNet check still
                // runs.
                IMbnInterface[] interfaces = mbnInterface != null ? new[] { mbnInterface } : new MbnInterfaceManager().GetInterfaces();
                foreach (IMbnInterface candidate in interfaces)
                {
                    // Any adapter whose MediaConnectState is not 0 counts, and the first interface
                    // that matches wins.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\StandardCimv2",
                        "SELECT InterfaceDescription FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%" + usbId
                        + "%' AND InterfaceGuid = '" + candidate.InterfaceID + "'"))
                    using (ManagementObjectCollection adapters = searcher.Get())
                    {
                        if (adapters.Count > 0)
                        {
                            objInterface = candidate;
                            return SyvoVo.ModuleMode.Mbim;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Declaration._logWriter.DebugLog("No MBN interface: " + ex.Message);
            }

            using (ManagementObjectSearcher rmNet = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%"
                + Declaration._settings.Hwid.RmNetDeviceId + "%'"))
            using (ManagementObjectCollection devices = rmNet.Get())
            {
                // Reached when no interface matched or the MBN lookup threw; objInterface stays
                // null here.
                return devices.Count > 0 ? SyvoVo.ModuleMode.RmNet : SyvoVo.ModuleMode.NoModule;
            }
        }

        /// <summary>
        /// Starts the notifier unless it runs already; false when it cannot be started.
        /// </summary>
        public static bool LaunchNotifier(this Util util, string name, string path, string caller)
        {
            // A running process of this name counts as success, so no second copy is started.
            if (Process.GetProcessesByName(name).Length > 0)
            {
                return true;
            }
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
                Declaration._logWriter.DebugLog(caller + "(): launched " + name);
                return true;
            }
            catch (Exception ex)
            {
                Declaration._logWriter.ErrorLog(caller + "(): cannot launch " + path + ": " + ex.Message);
                return false;
            }
        }

        public static void KillProcess(this Util util, string name)
        {
            // Each process with the name is killed in turn; a failure on one is logged and the
            // loop goes on, and WaitForExit's result is not checked.
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Declaration._logWriter.ExceptionLog("Cannot kill " + name + ": " + ex.Message);
                }
            }
        }
    }
}
