using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommandQ;
using LogWriter;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The settings the service gives CommandQ, a registry and a module file of the test's own, and
/// image files written the way the module's image headers are laid out.
/// </summary>
static class TestEnv
{
    public const string KeyPath = @"SOFTWARE\WOW6432Node\JalleTro Inc\SyvoVo";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "modemtools-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly MemoryLog Log = new MemoryLog();

    static TestEnv()
    {
        Directory.CreateDirectory(Root);
        // Mono keeps the registry in files; this must be set before the first registry access.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("MBN_MODULE_FILE", Path.Combine(Root, "module.txt"));
    }

    public static void Init()
    {
        Declaration._logWriter = Log;
        Declaration._settings = new Declaration.Settings(
            new Declaration.Fastboot_Settings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "driver", "adb", "fastboot.exe")),
            new Declaration.Hardware_ID("VID_1199&PID_90E5&MI_03", "VID_1199&PID_90E6"),
            new Declaration.Mbim_Settings(Declaration.ModelName.EM86xx, "{6427015F-579D-48F5-8C54-F43E23248078}", 1),
            new Declaration.Registry_Settings(KeyPath, Declaration.extModelName.extEM86xx));
        Log.Clear();
    }

    /// <summary>Replaces the service's registry values with these.</summary>
    public static void Registry(params object[] nameValues)
    {
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(KeyPath);
        for (int i = 0; i < nameValues.Length; i += 2)
        {
            key.SetValue((string)nameValues[i], nameValues[i + 1]);
        }
        key.Close();
    }

    public static void NoRegistry()
    {
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
    }

    public static string Folder(string name)
    {
        string folder = Path.Combine(Root, name + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static readonly string ModuleFile = Path.Combine(Root, "module.txt");

    /// <summary>Writes the example module file, less the named sections, with lines replaced.</summary>
    public static MbnApi.IMbnInterface Module(string[] without = null, params string[] replacements)
    {
        string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "module.txt"));
        foreach (string section in without ?? new string[0])
        {
            int start = text.IndexOf(section + "\n");
            int end = text.IndexOf("\n[", start + 1);
            text = text.Remove(start, (end < 0 ? text.Length : end + 1) - start);
        }
        for (int i = 0; i < replacements.Length; i += 2)
        {
            text = text.Replace(replacements[i], replacements[i + 1]);
        }
        File.WriteAllText(ModuleFile, text);
        File.Delete(MbnApi.SimulatedModule.StatePath);
        File.Delete(MbnApi.SimulatedModule.FlashedPath);
        var interfaces = new MbnApi.MbnInterfaceManager().GetInterfaces();
        return interfaces[0];
    }

    public static TaskItem Run(Declaration.Cmds cmd, object input, MbnApi.IMbnInterface mbnInterface = null)
    {
        TaskItem item = new TaskItem(mbnInterface, cmd, input, 1, 0);
        item.Execute();
        return item;
    }

    /// <summary>
    /// An image file: the 26-byte header (0x4F, SKU at 2, model id at 12, TLV length at 22),
    /// then TLVs of a 1-byte tag and a 2-byte length: FWI versions (1), carrier versions (2) and,
    /// for an OEM image, the OEM tag (3) followed by the entries whose lengths lead to the OEM
    /// version's offset.
    /// </summary>
    public static string Image(string folder, string name, string[] fwi = null, string[] carriers = null,
        string oemVersion = null, string sku = "1103", string model = "EM8695MBIM")
    {
        List<byte> tlv = new List<byte>();
        Action<int, byte[]> add = (tag, value) =>
        {
            tlv.Add((byte)tag);
            tlv.AddRange(BitConverter.GetBytes((short)value.Length));
            tlv.AddRange(value);
        };
        byte[] tail = new byte[0];
        if (oemVersion != null)
        {
            add(3, Encoding.ASCII.GetBytes("OEM"));
            add(4, new byte[1]);
            add(6, new byte[0]);
            add(15, new byte[1]);
            int versionAt = 26 + tlv.Count + 4;
            tail = BitConverter.GetBytes((short)(versionAt - 537)).Concat(new byte[2])
                   .Concat(Encoding.ASCII.GetBytes(oemVersion.PadRight(16, '\0'))).ToArray();
        }
        foreach (string v in fwi ?? new string[0]) add(1, Encoding.ASCII.GetBytes(v));
        foreach (string c in carriers ?? new string[0]) add(2, Encoding.ASCII.GetBytes(c));

        byte[] header = new byte[26];
        header[0] = 0x4F;
        Encoding.ASCII.GetBytes(sku).CopyTo(header, 2);
        Encoding.ASCII.GetBytes(model).CopyTo(header, 12);
        BitConverter.GetBytes(tlv.Count).CopyTo(header, 22);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, header.Concat(tlv).Concat(tail).ToArray());
        return path;
    }
}

class MemoryLog : ILogWriter
{
    private readonly List<string> Lines = new List<string>();

    public void DebugLog(string message) { lock (Lines) Lines.Add(message); }
    public void ErrorLog(string message) { lock (Lines) Lines.Add(message); }
    public void ExceptionLog(string message) { lock (Lines) Lines.Add(message); }

    public void Clear() { lock (Lines) Lines.Clear(); }

    public bool Has(string text)
    {
        lock (Lines) return Lines.Any(l => l.Contains(text));
    }
}
