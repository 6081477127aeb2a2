// Stand-in for fastboot.exe talking to the simulated module (MbnApi.SimulatedModule) while it is
// held in fastboot mode: "devices" lists the module's FSN, "-s SN flash PART FILE" accepts a file
// that exists and records it in the module file's ".flashed" list, and "-s SN reboot" lets the
// module come back, which the MbnApi stand-in reports as an arrival.
using System;
using System.IO;
using MbnApi;

namespace Fastboot
{
    static class Program
    {
        static int Main(string[] args)
        {
            string serial = null;
            int i = 0;
            if (args.Length > 1 && args[0] == "-s")
            {
                serial = args[1];
                i = 2;
            }
            string command = i < args.Length ? args[i] : string.Empty;
            string fsn = SimulatedModule.Value("qmi", "FSN");
            bool held = SimulatedModule.InBootHold && fsn != null;

            switch (command)
            {
                case "--version":
                    Console.WriteLine("fastboot version stand-in");
                    return 0;
                case "devices":
                    if (held)
                    {
                        Console.WriteLine(fsn + "\tfastboot");
                    }
                    return 0;
            }

            if (!held || serial != fsn)
            {
                Console.Error.WriteLine("< waiting for " + (serial ?? "any device") + " >");
                return 1;
            }
            if (command == "flash" && args.Length == i + 3)
            {
                string partition = args[i + 1];
                string file = args[i + 2];
                if (!File.Exists(file))
                {
                    Console.Error.WriteLine("fastboot: error: cannot load '" + file + "'");
                    return 1;
                }
                File.AppendAllText(SimulatedModule.FlashedPath, partition + "\t" + file + Environment.NewLine);
                Console.Error.WriteLine("Sending '" + partition + "' (" + new FileInfo(file).Length + " bytes) OKAY");
                Console.Error.WriteLine("Writing '" + partition + "' OKAY");
                return 0;
            }
            if (command == "reboot")
            {
                File.Delete(SimulatedModule.StatePath);
                Console.Error.WriteLine("Rebooting OKAY");
                return 0;
            }
            Console.Error.WriteLine("fastboot: usage: unknown command " + command);
            return 1;
        }
    }
}
