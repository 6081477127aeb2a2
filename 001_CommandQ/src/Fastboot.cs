using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CommandQ
{
    /// <summary>
    /// What CMD_FASTBOOT_FLASH flashes. The serial number is read through getFastbootSN when the
    /// flash runs, so a caller can hand it on before it is known.
    /// </summary>
    public class FastbootFlashInput
    {
        public Func<string> getFastbootSN;
        public List<string> firmwareFileList;
        public bool limitCapriFlash;
    }

    /// <summary>
    /// Drives the fastboot.exe that the settings name, with the module in fastboot mode after
    /// boot-hold.
    /// </summary>
    class Fastboot
    {
        private bool limitCapriFlash;

        /// <summary>
        /// With the limit set, carrier PRI images (.mcf) are left out of the flash.
        /// </summary>
        public void setLimitCapriFlash(bool limit)
        {
            limitCapriFlash = limit;
        }

        /// <summary>
        /// Returns 0 with the serial of the first listed device and the fastboot version, or
        /// FASTBOOT_NO_DEVICE (in TaskItem's retry range) while no device is listed.
        /// </summary>
        public int check_fastboot_ready(out string deviceSN, out string fastbootVer)
        {
            deviceSN = string.Empty;
            fastbootVer = string.Empty;

            if (Run("--version", out List<string> version) != 0)
            {
                return (int)Declaration.ResultCode.FAIL;
            }
            fastbootVer = version.FirstOrDefault() ?? string.Empty;

            if (Run("devices", out List<string> devices) != 0)
            {
                return (int)Declaration.ResultCode.FAIL;
            }
            string device = devices.FirstOrDefault(l => l.EndsWith("fastboot"));
            if (device == null)
            {
                Declaration._logWriter.DebugLog("No fastboot device yet.");
                return (int)Declaration.ResultCode.FASTBOOT_NO_DEVICE;
            }
            deviceSN = device.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
            return (int)Declaration.ResultCode.SUCCESS;
        }

        /// <summary>
        /// Flashes each image file into the partition named by its extension, then reboots the
        /// module. The "PRI_…_InModule" and "FW_…_InModule" entries name images the module already
        /// holds and are skipped. fwIsFlashed tells whether a firmware image (.fwi, .sop) was
        /// flashed.
        /// </summary>
        public int flash(string deviceSN, List<string> files, out bool fwIsFlashed)
        {
            fwIsFlashed = false;
            if (string.IsNullOrEmpty(deviceSN) || files == null)
            {
                return (int)Declaration.ResultCode.INVALID_PARAM;
            }

            foreach (string file in files)
            {
                if (file.EndsWith("_InModule"))
                {
                    Declaration._logWriter.DebugLog(file + " is in the module already.");
                    continue;
                }
                string partition = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                if (limitCapriFlash && partition == "mcf")
                {
                    Declaration._logWriter.DebugLog("Carrier PRI flashing is limited. Skip " + Path.GetFileName(file));
                    continue;
                }
                if (!File.Exists(file))
                {
                    Declaration._logWriter.ErrorLog(file + " doesn't exist.");
                    return (int)Declaration.ResultCode.FAIL;
                }
                if (Run(string.Format("-s {0} flash {1} \"{2}\"", deviceSN, partition, file), out List<string> flashed) != 0)
                {
                    Declaration._logWriter.ErrorLog("Fastboot flash " + Path.GetFileName(file) + " fail: " + string.Join(" ", flashed));
                    return (int)Declaration.ResultCode.FAIL;
                }
                Declaration._logWriter.DebugLog("Fastboot flashed " + Path.GetFileName(file));
                fwIsFlashed |= partition == "fwi" || partition == "sop";
            }

            if (Run(string.Format("-s {0} reboot", deviceSN), out List<string> rebooted) != 0)
            {
                Declaration._logWriter.ErrorLog("Fastboot reboot fail: " + string.Join(" ", rebooted));
                return (int)Declaration.ResultCode.FAIL;
            }
            return (int)Declaration.ResultCode.SUCCESS;
        }

        /// <summary>
        /// Runs fastboot.exe and returns its exit code with its output lines (fastboot writes to
        /// both streams); -1 when it cannot be started.
        /// </summary>
        private int Run(string arguments, out List<string> lines)
        {
            lines = new List<string>();
            ProcessStartInfo info = new ProcessStartInfo(Declaration._settings.Fastboot.FastbootPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    lines.AddRange((output + error.Result).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Declaration._logWriter.ExceptionLog("fastboot " + arguments + ": " + ex.Message);
                return -1;
            }
        }
    }
}
