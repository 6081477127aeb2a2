/*
 * Finds and ranks modem firmware and carrier configuration images for an update flow. GetModemPort
 * asks WMI for the modem's COM port, while LoadMccMncTable and ReadRegistryKey supply lookup data
 * and settings. ListAllImageFiles runs ParseImageFiles over a folder to build Image_Info records,
 * each classified by which TLV version tags the file holds. GetProperOEMFile and
 * GetProperCa_FwFiles take those records, the module's current versions and the registry
 * preferences, then pick the files or in-module slots to apply and report what they found through
 * MatchedFound flags. Both rely on GetVersionFormat and VersionCompare, which turn version strings
 * into weighted integers, with special ordering for a fixed model name.
 */
using Microsoft.Win32;
using MbnApi;

using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Diagnostics;
using System.IO;

namespace CommandQ
{
    /// <summary>
    /// Holds no fields, so instances carry no state and can be created freely, as GetProperOEMFile
    /// does.
    /// </summary>
    class Util
    {
        /// <summary>
        /// Returns the COM port number of the first Win32_POTSModem whose DeviceID contains the
        /// configured modem id and whose AttachedTo value parses after its first three characters.
        /// For example, "COM12" gives 12. Returns 0 when no modem matches or none parses.
        /// </summary>
        public UInt32 GetModemPort()
        {
            UInt32 modemPort = 0;
            // Backslashes and single quotes are escaped because WQL treats both specially inside a
            // quoted string. A null id leaves the pattern '%%', which matches every modem.
            string selectcmd = @"SELECT AttachedTo FROM Win32_POTSModem WHERE DeviceID LIKE '%" + (Declaration._settings.Hwid.ModemDeviceId ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "%'";
            // The searcher and the result collection are both disposed on exit, including the
            // early return inside the loop.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(selectcmd))
            using (ManagementObjectCollection modems = searcher.Get())
            {
                foreach (ManagementObject queryObj in modems)
                {
                    // Substring(3) drops three characters without checking that they spell COM. A
                    // failed TryParse sets modemPort to 0, so the loop moves on with the default
                    // intact.
                    if (UInt32.TryParse(queryObj.GetPropertyValue("AttachedTo").ToString().Substring("COM".Length), out modemPort))
                    {
                        return modemPort;
                    }
                }
            }
            // Reached only when no modem yields a number, so modemPort is 0 here.
            return modemPort;
        }

        /// <summary>
        /// Reads lines of "mcc,mnc,carrier". A line whose first field is "MCC" is taken as a header
        /// and skipped. Lines with fewer than three fields throw IndexOutOfRangeException, after the
        /// file is closed.
        /// </summary>
        public List<Declaration.Mcc_Mnc_Carrier> LoadMccMncTable(string csvPath)
        {
            List<Declaration.Mcc_Mnc_Carrier> mcc_mnc_list = new List<Declaration.Mcc_Mnc_Carrier>();

            if (File.Exists(csvPath))
            {
                Declaration.Mcc_Mnc_Carrier item = new Declaration.Mcc_Mnc_Carrier();
                using (StreamReader reader = new StreamReader(File.OpenRead(csvPath)))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();

                        // The split is on plain commas, so a quoted field that contains a comma is
                        // broken apart. Fields after the third are ignored.
                        var values = line.Split(',');

                        // The header test is an exact, case-sensitive match on the first field
                        // only.
                        if (values[0].CompareTo("MCC") != 0)
                        {
                            item.mcc = values[0];
                            item.mnc = values[1];
                            item.carrier = values[2];

                            mcc_mnc_list.Add(item);
                        }
                    }
                }
            }
            else
            {
                // A missing file is logged and yields an empty list rather than an exception.
                Declaration._logWriter.ErrorLog(csvPath + " doesn't exist.");
            }

            return mcc_mnc_list;
        }

        /// <summary>
        /// Parses every top-level file in folderPath ending in .sop, .mcf or .fwi and returns the
        /// records ParseImageFiles accepts. Files it rejects with null are left out, so an empty
        /// list means either a bad folder or no usable image.
        /// </summary>
        public List<Declaration.Image_Info> ListAllImageFiles(string folderPath)
        {
            List<Declaration.Image_Info> all_image_files = new List<Declaration.Image_Info>();

            // Nullable because ParseImageFiles signals a rejected file with null.
            Declaration.Image_Info? image_Info;

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                Declaration._logWriter.ErrorLog("The folder path " + folderPath + " doesn't exist or is empty.");
                return all_image_files;
            }

            // EndsWith with a string argument is case-sensitive, so a file named X.SOP is not
            // picked up. Subfolders are not searched.
            foreach (string file in Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(s => s.EndsWith(".sop") || s.EndsWith(".mcf") || s.EndsWith(".fwi")))
            {
                image_Info = ParseImageFiles(file);

                if (image_Info != null)
                {
                    all_image_files.Add((Declaration.Image_Info)image_Info);
                }
            }

            return all_image_files;
        }

        /// <summary>
        /// Reads one image: a 26-byte header, then a block of TLV entries whose total length the
        /// header gives. It fills an Image_Info with the firmware, carrier and OEM versions found.
        /// Returns null when the header or the TLV layout fails a check, or when the file is for
        /// another model. Errors from opening or reading the file propagate, as does a non-numeric
        /// pack-time value.
        /// </summary>
        public Declaration.Image_Info? ParseImageFiles(string path)
        {
            // The three lists are created up front so later Add and Count calls find a list even
            // for tags that never appear.
            Declaration.Image_Info image_info = new Declaration.Image_Info
            {
                fwi_version = new List<string>(),
                oem_version = new List<Declaration.Oem_Pri_Version>(),
                carrier_version = new List<Declaration.Carrier_Pri_Version>()
            };

            // Expected value of the first header byte. Files that start with anything else are
            // rejected.
            byte first_byte = 0x4F;
            // hdr_size is the 26-byte header buffer, not a size. As read below, byte 0 is the
            // marker, bytes 2-11 the SKU, bytes 12-21 the model id and bytes 22-25 the TLV block
            // length.
            byte[] hdr_size = new byte[26];

            string mdmid;

            using (FileStream fsFile = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Declaration._logWriter.DebugLog("===================================================================");

                // A file shorter than the header is rejected before any field is read.
                if (fsFile.Read(hdr_size, 0, hdr_size.Length) < hdr_size.Length)
                {
                    Declaration._logWriter.DebugLog("Read header size fail for " + Path.GetFileName(path));
                    return null;
                }

                if (hdr_size[0] != first_byte)
                {
                    Declaration._logWriter.DebugLog("First byte is not 0x4F in the " + Path.GetFileName(path));
                    return null;
                }

                byte[] mdmid_bytes = new byte[10];
                Buffer.BlockCopy(hdr_size, 12, mdmid_bytes, 0, 10);
                // The 10 bytes are decoded without trimming, so the comparison below must match
                // the configured model's string exactly.
                mdmid = System.Text.Encoding.UTF8.GetString(mdmid_bytes);

                if (mdmid.CompareTo(Declaration._settings.Mbim.Model.ToString()) != 0)
                {
                    Declaration._logWriter.DebugLog(Path.GetFileName(path) + " is not for " + Declaration._settings.Mbim.Model.ToString() + ": " + mdmid);
                    return null;
                }

                byte[] tlv_hdr_size_bytes = new byte[4];
                Buffer.BlockCopy(hdr_size, 22, tlv_hdr_size_bytes, 0, 4);
                // BitConverter reads in host byte order, which is little-endian on x86 and x64
                // Windows.
                int tlv_hdr_size = BitConverter.ToInt32(tlv_hdr_size_bytes, 0);

                // A zero length means the header carries no TLV entries at all.
                if (tlv_hdr_size == 0)
                {
                    Declaration._logWriter.DebugLog("No firmware info in the " + Path.GetFileName(path));
                    return null;
                }

                // Rejects a negative length and any length longer than the bytes after the header.
                // This keeps the allocation and the read below within the file.
                if (tlv_hdr_size < 0 || tlv_hdr_size > fsFile.Length - hdr_size.Length)
                {
                    Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                    return null;
                }

                byte[] tlv_hdr_data = new byte[tlv_hdr_size];

                // Moves to just past the header, where the TLV block starts at offset 26.
                fsFile.Seek(hdr_size.Length, SeekOrigin.Begin);

                if (fsFile.Read(tlv_hdr_data, 0, tlv_hdr_size) < tlv_hdr_size)
                {
                    Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                    return null;
                }

                // Holds the value length of the entry just read. The for-increment uses it to step
                // to the next entry.
                int len = 0;

                // Each entry is one tag byte, two length bytes, then len value bytes, so k
                // advances by 3 + len. For example, entries with lengths 5 and 8 start at k = 0
                // and k = 8. The loop ends when k reaches tlv_hdr_size.
                for (int k = 0; k < tlv_hdr_size; k += (3 + len))
                {
                    int tag;
                    byte[] b_len;
                    byte[] tag_value;
                    string str_value;

                    // Set on every entry to the same path, so the repeated assignment has no
                    // further effect.
                    image_info.full_filename = path;

                    // Rejects a truncated entry whose tag and length bytes would run past the end
                    // of the block.
                    if (k + 3 > tlv_hdr_size)
                    {
                        Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                        return null;
                    }

                    // The tag is one unsigned byte, so it ranges from 0 to 255.
                    tag = tlv_hdr_data[k];

                    b_len = new byte[2];

                    Buffer.BlockCopy(tlv_hdr_data, k + 1, b_len, 0, 2);

                    // The length is a signed 16-bit value, so a stored value above 32767 reads as
                    // negative and fails the check below.
                    len = BitConverter.ToInt16(b_len, 0);

                    // The value must fit in the bytes left after this entry's 3-byte head.
                    if (len < 0 || len > tlv_hdr_size - k - 3)
                    {
                        Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                        return null;
                    }

                    tag_value = new byte[len];

                    Buffer.BlockCopy(tlv_hdr_data, k + 3, tag_value, 0, len);

                    // Every value is decoded as UTF-8, even for tags that ignore it.
                    str_value = System.Text.Encoding.UTF8.GetString(tag_value);

                    switch (tag)
                    {
                        // Tags 4, 6 and 15 are accepted without storing anything.
                        case 4: // IMG_FILE_FILETYPE
                            break;

                        case 6: // IMG_FILE_MDMID
                            break;

                        case 15: // IMG_FILE_MIBIMPRIVER
                            break;

                        case 1: //IMG_FILE_FWIVER: FWI version
                            // A file may carry several firmware tags. Each one is appended, and
                            // its running count appears in the log.
                            image_info.fwi_version.Add(str_value);
                            Declaration._logWriter.DebugLog(string.Format("{0} fwi version: {1} in the {2}",
                                image_info.fwi_version.Count, str_value, Path.GetFileName(path)));
                            break;

                        case 2: //IMG_FILE_CARRIER: Carrier PRI version
                            string[] carrier_ver = str_value.Split('_');

                            if (carrier_ver.Length != 4 && carrier_ver.Length != 2)
                            {
                                Declaration._logWriter.DebugLog("carrier pri : " + str_value + " , " + carrier_ver.Length.ToString());
                                Declaration._logWriter.DebugLog("The version of carrier pri isn't correct. " + Path.GetFileName(path) + " Ignore.");
                                // continue skips only this entry. The for-increment still runs
                                // with the current len, so parsing resumes at the next TLV.
                                continue;
                            }

                            Declaration.Carrier_Pri_Version carrier_pri_version;
                            carrier_pri_version.version = carrier_ver[0];

                            if (carrier_ver.Length == 4)
                            {
                                carrier_pri_version.capri_version = carrier_ver[2] + "_" + carrier_ver[3];
                            }
                            else
                            {
                                carrier_pri_version.capri_version = string.Empty;
                            }

                            carrier_pri_version.carrier_name = carrier_ver[1];

                            image_info.carrier_version.Add(carrier_pri_version);

                            Declaration._logWriter.DebugLog(string.Format("{0} carrier version: {1}, carrier name: {2} in the {3}",
                                image_info.carrier_version.Count, carrier_ver[0], carrier_ver[1], Path.GetFileName(path)));
                            break;

                        case 3: //IMG_FILE_OEM: OEM PRI version
                            Declaration._logWriter.DebugLog("oem pri : " + str_value);

                            Declaration.Oem_Pri_Version oem_pri_version;
                            byte[] sku_bytes = new byte[10];
                            byte[] ver_bytes = new byte[16];
                            // Unlike the other tags, the OEM version is not read from the TLV
                            // value. The code seeks into the file at offsets built from this
                            // entry's length and fixed constants. For example, len 20 gives 53.
                            // The two bytes at 54 are then read as a 16-bit value x, and
                            // sku_len_addr becomes 53 + 3 + x + 4.
                            int sku_len_addr = 29 + len + 4;

                            byte[] oemcustcfg_addr = new byte[2];

                            // These seeks move only the file position. The TLV block is already
                            // held in tlv_hdr_data, so the entry loop is unaffected.
                            fsFile.Seek(sku_len_addr + 1, SeekOrigin.Begin);
                            fsFile.Read(oemcustcfg_addr, 0, 2);
                            sku_len_addr += 3 + BitConverter.ToInt16(oemcustcfg_addr, 0) + 4;

                            // Stops before seeking when a negative 16-bit value has pushed the
                            // offset below zero.
                            if (sku_len_addr < 0)
                            {
                                Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                                return null;
                            }

                            byte[] v1stoemversioffset = new byte[4];

                            // The SKU comes from header bytes 2-11, not from the TLV value, so
                            // every OEM entry in one file gets the same SKU. Trailing NULs are
                            // trimmed.
                            Buffer.BlockCopy(hdr_size, 2, sku_bytes, 0, 10);
                            oem_pri_version.sku = System.Text.Encoding.UTF8.GetString(sku_bytes).TrimEnd('\0');

                            fsFile.Seek(sku_len_addr, SeekOrigin.Begin);
                            fsFile.Read(v1stoemversioffset, 0, 4);
                            // Only the first two of the four bytes read are used, as a signed
                            // 16-bit offset to which 537 is added. The 16 bytes at that address
                            // hold the OEM version.
                            int addr = BitConverter.ToInt16(v1stoemversioffset, 0) + 537;

                            if (addr < 0)
                            {
                                Declaration._logWriter.DebugLog("TLV header check fail in the " + Path.GetFileName(path));
                                return null;
                            }

                            fsFile.Seek(addr, SeekOrigin.Begin);
                            fsFile.Read(ver_bytes, 0, 16);
                            // Trailing NULs are trimmed from the 16-byte field, so shorter
                            // versions compare cleanly in GetProperOEMFile.
                            oem_pri_version.version = System.Text.Encoding.UTF8.GetString(ver_bytes).TrimEnd('\0');

                            image_info.oem_version.Add(oem_pri_version);

                            Declaration._logWriter.DebugLog(string.Format("{0} sku: {1} oem version: {2} in the {3}",
                                image_info.oem_version.Count, oem_pri_version.sku, oem_pri_version.version, Path.GetFileName(path)));

                            break;

                        case 5:
                            // The pack time must be decimal digits. int.Parse throws otherwise,
                            // and nothing in this method catches it.
                            image_info.pack_time = int.Parse(str_value);
                            Declaration._logWriter.DebugLog(string.Format("{0}'s pack time: {1}", image_info.full_filename, image_info.pack_time));
                            break;

                        default:
                            // Unknown tags are logged and skipped. Their length still advances k.
                            Declaration._logWriter.DebugLog("Unknown tag : " + tag);
                            break;
                    }
                }

                // The type depends on which lists are non-empty. Firmware plus OEM or carrier
                // versions makes SOP, carrier only makes MCF, firmware only makes FWI and OEM only
                // makes OEM. Any other mix, such as OEM with carrier but no firmware, or nothing
                // at all, leaves type at its default value.
                if (image_info.fwi_version.Count != 0 && (image_info.oem_version.Count != 0 || image_info.carrier_version.Count != 0))
                {
                    Declaration._logWriter.DebugLog("The type of " + Path.GetFileName(path) + ": SOP_TYPE");
                    image_info.type = Declaration.Image_Type.SOP_TYPE;
                }
                else if (image_info.fwi_version.Count == 0 && image_info.oem_version.Count == 0 && image_info.carrier_version.Count != 0)
                {
                    Declaration._logWriter.DebugLog("The type of " + Path.GetFileName(path) + ": MCF_TYPE");
                    image_info.type = Declaration.Image_Type.MCF_TYPE;
                }
                else if (image_info.fwi_version.Count != 0 && image_info.oem_version.Count == 0 && image_info.carrier_version.Count == 0)
                {
                    Declaration._logWriter.DebugLog("The type of " + Path.GetFileName(path) + ": FWI_TYPE");
                    image_info.type = Declaration.Image_Type.FWI_TYPE;
                }
                else if (image_info.fwi_version.Count == 0 && image_info.oem_version.Count != 0 && image_info.carrier_version.Count == 0)
                {
                    Declaration._logWriter.DebugLog("The type of " + Path.GetFileName(path) + ": OEM_TYPE");
                    image_info.type = Declaration.Image_Type.OEM_TYPE;
                }
            }

            return image_info;
        }

        /// <summary>
        /// Reads one value from the configured key under HKLM and returns it boxed, with a type
        /// that depends on regkey. The flag keys give bool, the version, folder and USB keys give
        /// string, the antenna key gives int and the SKU key gives List&lt;string&gt;. A missing
        /// value gives a per-key default. Any exception while reading is logged and becomes null,
        /// and an unknown regkey also gives null.
        /// </summary>
        public object ReadRegistryKey(Declaration.RegKey regkey, string carrier = null)
        {
            // This check runs before the try block, so its ArgumentException reaches the caller
            // instead of being logged and turned into null.
            if (regkey == Declaration.RegKey.REGISTRY_KEY_PREFERRED_VER)
            {
                if (string.IsNullOrEmpty(carrier))
                    throw new ArgumentException("Query \"preferred version\", carrier must be provided.");
            }

            RegistryKey regkOpen = null;
            RegistryKey regkRead = null;
            try
            {
                // On a 64-bit OS the 64-bit view is opened explicitly. A 32-bit process then reads
                // the same key as a 64-bit one, not the redirected copy.
                regkOpen = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                // OpenSubKey returns null when the key does not exist. The first GetValue below
                // then throws, and the catch returns null.
                regkRead = regkOpen.OpenSubKey(Declaration._settings.Registry.KeyPath ?? "");

                switch (regkey)
                {
                    case Declaration.RegKey.REGISTRY_KEY_AUTO_SIM_MATCHED:
                        if (regkRead.GetValue("AutoSimMatched") == null)
                            return false;

                        // The unboxing cast needs a DWORD value. Any other registry type throws
                        // InvalidCastException, which the catch turns into null. Only 1 counts as
                        // true.
                        return (int)regkRead.GetValue("AutoSimMatched") == 1 ? true : false;

                    case Declaration.RegKey.REGISTRY_KEY_AUTO_FW_UPDATED:
                        if (regkRead.GetValue("AutoFwUpdated") == null)
                            return false;

                        return ((int)regkRead.GetValue("AutoFwUpdated") == 1 ? true : false);

                    case Declaration.RegKey.REGISTRY_KEY_DETECT_FOLDER:
                        // An absent or empty ImgLocation falls back to an images folder under the
                        // 32-bit Program Files directory. The path is built from a fixed vendor
                        // folder and the configured model folder.
                        if (regkRead.GetValue("ImgLocation") == null)
                            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Contoso Devices Inc", Declaration._settings.Registry.ImgPathByModelName.ToString() ?? "", "images");
                        else if ((string)regkRead.GetValue("ImgLocation") == string.Empty)
                            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Contoso Devices Inc", Declaration._settings.Registry.ImgPathByModelName.ToString() ?? "", "images");
                        else
                            return (string)regkRead.GetValue("ImgLocation");

                    // Absent values come back as "0". GetProperOEMFile and the fallback-carrier
                    // checks in GetProperCa_FwFiles treat "0" as no preference.
                    case Declaration.RegKey.REGISTRY_KEY_PREFERRED_VER:
                        if (string.IsNullOrEmpty(carrier))
                            return "0";

                        if (regkRead.GetValue(carrier) == null)
                            return "0";

                        return (string)regkRead.GetValue(carrier);

                    case Declaration.RegKey.REGISTRY_KEY_GENERIC_PREF_VER:
                        if (regkRead.GetValue("GENERIC") == null)
                            return "0";

                        return (string)regkRead.GetValue("GENERIC");
                    
                    case Declaration.RegKey.REGISTRY_KEY_PTCRB_PREF_VER:
                        if (regkRead.GetValue("PTCRB") == null)
                            return "0";

                        return (string)regkRead.GetValue("PTCRB");

                    case Declaration.RegKey.REGISTRY_KEY_ALLOW_DOWNGRADE:
                        if (regkRead.GetValue("DownGrade") == null)
                            return false;

                        return (int)regkRead.GetValue("DownGrade") == 1 ? true : false;

                    case Declaration.RegKey.REGISTRY_KEY_PREF_USBCOMP:
                        if (regkRead.GetValue("USBComp") == null)
                            return string.Empty;

                        // If bit 0x2 is set in the hex USBComp mask, the whole preference is
                        // dropped. For example, "0D" (binary 1101) is returned as is, while "0F"
                        // has the bit set and becomes empty. A non-hex string makes int.Parse
                        // throw, which gives null.
                        int adbmask = 0x00000002;
                        string prefUsbcomp = (string)regkRead.GetValue("USBComp");
                        if (!string.IsNullOrEmpty(prefUsbcomp) && (int.Parse(prefUsbcomp, System.Globalization.NumberStyles.AllowHexSpecifier) & adbmask) == adbmask)
                        {
                            Declaration._logWriter.DebugLog("The preferred usbcomp contains ADB enabled bit mask. Set prefUsbcomp to empty.");
                            prefUsbcomp = string.Empty;
                        }
                        return prefUsbcomp;

                    case Declaration.RegKey.REGISTRY_KEY_PREF_GPS_ANT:
                        // Returns a boxed int, which is 0 when the value is absent.
                        if (regkRead.GetValue("GNSSAntenna") == null)
                            return 0;

                        return (int)regkRead.GetValue("GNSSAntenna");

                    case Declaration.RegKey.REGISTRY_KEY_ALLOW_OEM_UPGRADE:
                        if (regkRead.GetValue("OEMPriUpgrade") == null)
                            return "0";

                        // Empty and absent both become "0", so callers see a single value meaning
                        // no preference.
                        return string.IsNullOrEmpty((string)regkRead.GetValue("OEMPriUpgrade")) ? "0" : (string)regkRead.GetValue("OEMPriUpgrade");

                    // SkuId is split on commas without trimming, so "A, B" yields "A" and " B". An
                    // absent or empty value gives an empty list.
                    case Declaration.RegKey.REGISTRY_KEY_SKU_ID:
                        string sku_id = string.Empty;
                        List<string> sku_id_list = new List<string>();

                        if (regkRead.GetValue("SkuId") != null)
                            sku_id = (string)regkRead.GetValue("SkuId");

                        if (string.IsNullOrEmpty(sku_id))
                        {
                            sku_id_list.Clear();
                        }
                        else
                        {
                            var ids = sku_id.Split(',');
                            sku_id_list.Clear();
                            sku_id_list.AddRange(ids);
                        }
                        return sku_id_list;

                    case Declaration.RegKey.REGISTRY_KEY_EFS_UPDATED:
                        if (regkRead.GetValue("EFS_Updated") == null)
                            return false;

                        return (int)regkRead.GetValue("EFS_Updated") == 1 ? true : false;

                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and returns null, whatever type the key would otherwise
                // produce.
                Declaration._logWriter.ExceptionLog(ex.Message ?? "");
                Declaration._logWriter.ExceptionLog(ex.StackTrace ?? "");

                return null;
            }
            finally
            {
                // Both handles are closed on every path, including the returns inside the switch.
                // The null-conditional covers a failure before a key was opened.
                regkRead?.Close();
                regkOpen?.Close();
            }
        }

        /// <summary>
        /// Picks an OEM image for the module's current SKU according to the OEMPriUpgrade
        /// preference and returns its path, or empty when nothing should change. matchedFound
        /// becomes OEM_Found only when a path is chosen. A three-part preference such as
        /// 002.001_003 asks for that exact version, "1" asks for the newest version above the
        /// current one, and "0" turns the search off.
        /// </summary>
        public string GetProperOEMFile(Declaration.Get_Proper_Oem_input input, out Declaration.MatchedFound matchedFound)
        {
            matchedFound = Declaration.MatchedFound.No_Found;
            string oem_found_full_path = string.Empty;
            // A separate instance serves the registry reads. Util holds no state, so this behaves
            // the same as calling them on this.
            Util util = new Util();

            string current_oem_pri_ver = input.currentOemPriVer;
            string current_sku = input.currentSku;
            List<Declaration.Image_Info> all_image_files = input.allImageFiles;

            // Missing images, or an empty current version or SKU, are logged and end the search.
            if (all_image_files == null || all_image_files.Count == 0 || string.IsNullOrEmpty(current_oem_pri_ver) || string.IsNullOrEmpty(current_sku))
            {
                Declaration._logWriter.ErrorLog("GetProperOEMFile(): The parameter is unavailable");
                return string.Empty;
            }

            bool allowDowngrade = (bool)util.ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_ALLOW_DOWNGRADE);

            bool automation = (bool)util.ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_AUTO_FW_UPDATED);

            string prefOemVer = util.ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_ALLOW_OEM_UPGRADE) as string;

            // A preference of "0" turns OEM updates off.
            if (string.IsNullOrEmpty(current_oem_pri_ver) || prefOemVer.CompareTo("0") == 0 || all_image_files.Count == 0)
            {
                return oem_found_full_path;
            }

            // Nothing is chosen unless AutoFwUpdated is 1.
            if (!automation)
            {
                return oem_found_full_path;
            }

            // With an exact preference and no downgrade permission, a module already newer than
            // the preference keeps its version. VersionCompare returns null for an unreadable
            // string, and a comparison with null is false, so the search then continues.
            if (!allowDowngrade && GetVersionFormat(prefOemVer) == Declaration.VersionFormat.Oem)
            {
                var compare = VersionCompare(current_oem_pri_ver, prefOemVer, Declaration.VersionFormat.Oem);

                if (compare > 0)
                {
                    Declaration._logWriter.DebugLog("Current OEM PRI version in module: " + current_oem_pri_ver + " is newer than preferred: " + prefOemVer);
                    return oem_found_full_path;
                }
            }


            // A module already at the preferred version needs no file.
            if (GetVersionFormat(prefOemVer) == Declaration.VersionFormat.Oem)
            {
                var compare = VersionCompare(current_oem_pri_ver, prefOemVer, Declaration.VersionFormat.Oem);

                if (compare == 0)
                {
                    Declaration._logWriter.DebugLog("Current OEM PRI version in module: " + current_oem_pri_ver + " is already preferred: " + prefOemVer);
                    return oem_found_full_path;
                }
            }

            // Only images classified as OEM_TYPE are searched. OEM entries inside SOP images are
            // not considered here.
            var oem_files = from f in all_image_files
                   where f.type == Declaration.Image_Type.OEM_TYPE
                   select f;

            // Starting point for the "1" mode. Any real version compares higher, so the first
            // newer match replaces it.
            string foundVer = "000.000_000";
            bool isFound = false;

            foreach (Declaration.Image_Info oem_file in oem_files)
            {
                foreach (Declaration.Oem_Pri_Version info in oem_file.oem_version)
                {
                    // Exact mode needs the same SKU and the same version. The first hit ends both
                    // loops through isFound.
                    if (GetVersionFormat(prefOemVer) == Declaration.VersionFormat.Oem && current_sku.CompareTo(info.sku) == 0)
                    {
                        var compare = VersionCompare(prefOemVer, info.version, Declaration.VersionFormat.Oem);

                        if (compare == 0)
                        {
                            foundVer = info.version;
                            matchedFound = Declaration.MatchedFound.OEM_Found;
                            oem_found_full_path = oem_file.full_filename;
                            isFound = true;

                            break;
                        }
                    }

                    // Newest mode. "1" has one part, so GetVersionFormat reports Unknown and the
                    // exact branch above never runs for it. A candidate wins if it is newer than
                    // both the module's version and the best so far. For example, with module
                    // 002.000_001 and files holding 002.000_003 and 002.001_000 for the SKU, the
                    // file with 002.001_000 is returned.
                    if (prefOemVer.CompareTo("1") == 0 && current_sku.CompareTo(info.sku) == 0)
                    {
                        if (VersionCompare(current_oem_pri_ver, info.version, Declaration.VersionFormat.Oem) < 0)
                        {
                            if (VersionCompare(foundVer, info.version, Declaration.VersionFormat.Oem) < 0)
                            {
                                foundVer = info.version;
                                matchedFound = Declaration.MatchedFound.OEM_Found;
                                oem_found_full_path = oem_file.full_filename;
                            }
                        }
                    }
                }

                if (isFound)
                    break;
            }

            return oem_found_full_path;
        }

        /// <summary>
        /// Chooses what to apply for the current carrier. This is either a carrier configuration (a
        /// PRI in the module or an MCF image) plus matching firmware (a module slot or an FWI
        /// image), or a single SOP image holding both. Returns host file paths plus markers of the
        /// form PRI_&lt;name&gt;_InModule and FW_&lt;version&gt;_InModule for in-module items.
        /// matchedFound collects flags for what was found. An empty list means no change is needed
        /// or nothing fits.
        /// </summary>
        public List<string> GetProperCa_FwFiles(Declaration.Get_Proper_CaFw_Input input, out Declaration.MatchedFound matchedFound)
        {
            MBN_READY_STATE ready_state = input.readyState;
            string current_carrier = input.currentCarrier;
            string current_carrier_in_module = input.currentCarrierInModule;
            string current_firmware_ver = input.currentVer;
            string model_name = input.modelName;
            bool is_NAM = input.currentCarrierIsNAM;
            string current_capri_ver_in_module = input.currentCapriVerInModule;
            bool mis_matched = input.misMatched;
            List<Declaration.Carrier_Pri_Version> pri_infos = input.priInfos;
            List<Declaration.Fw_Slot_Info> fw_infos = input.fwInfos;
            List<Declaration.Image_Info> all_files = input.allFiles;

            // Gathers one Version_In_File per candidate from the three sources, each with numeric
            // weights used for sorting.
            List<Declaration.Version_In_File> unsorted_version_info = new List<Declaration.Version_In_File>();

            IEnumerable<Declaration.Version_In_File> sorted_version_info = null;

            matchedFound = Declaration.MatchedFound.No_Found;

            List<string> foundFiles = new List<string>();

            // Preferred version for the current carrier. ReadRegistryKey returns "0" for a missing
            // value, so this is empty only when the stored string is empty or the read failed. It
            // is reassigned in the selection loop once a version is settled.
            string foundVersion = ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_PREFERRED_VER, current_carrier) as string;

            string genericPrefVer = ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_GENERIC_PREF_VER) as string;

            string ptcrbPrefVer = ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_PTCRB_PREF_VER) as string;

            // True only when AutoSimMatched is 1.
            bool automation = (bool)ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_AUTO_SIM_MATCHED);

            foreach (Declaration.Carrier_Pri_Version version in pri_infos)
            {
                // A module PRI is a candidate when it belongs to the current carrier. It is also a
                // candidate when no preference is set, SIM matching is automatic, a SIM is
                // present, and the PRI is for GENERIC or the other fallback carrier whose own
                // preference is not "0". The MCF and SOP scans below use the same test.
                if (version.carrier_name.CompareTo(current_carrier) == 0 ||
                  (string.IsNullOrEmpty(foundVersion) && automation == true
                   && (ready_state != MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED
                   && ((version.carrier_name.CompareTo("GENERIC") == 0 && genericPrefVer.CompareTo("0") != 0)
                   || (version.carrier_name.CompareTo("PTCRB") == 0 && ptcrbPrefVer.CompareTo("0") != 0)))))
                {
                    if (model_name.CompareTo("EM7595") == 0 && !(VersionCompare(version.version, "02.00.00.00") >= 0))
                        continue;

                    Declaration.Version_In_File version_in_file_info;

                    // The name is a marker, not a path. Its InModule suffix is how the selection
                    // loop tells module PRIs apart from image files.
                    version_in_file_info.full_filename = version.carrier_name + "_InModule";
                    version_in_file_info.type = Declaration.Image_Type.MCF_TYPE;

                    version_in_file_info.carrier_info.carrier_name = version.carrier_name;
                    version_in_file_info.carrier_info.version = version.version;
                    version_in_file_info.carrier_info.capri_version = version.capri_version;

                    // Both weights start at zero, so each branch below sets only the weight it
                    // computes.
                    version_in_file_info.main_weighted = 0;
                    version_in_file_info.ca_weighted = 0;

                    string[] main_version = version.version.Split('.');
                    // Splitting on '.' and '_' gives three parts, so 002.001_003 becomes 002, 001
                    // and 003.
                    string[] capri_version = version.capri_version.Split('.', '_');

                    // The two named models share a special ranking. Other models use plain
                    // positional weights.
                    if (model_name.CompareTo("EM7590") == 0 || model_name.CompareTo("EM7595") == 0)
                    {
                        if (VersionCompare(version.version, "02.01.03.00") >= 0)
                        {
                            version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                               + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;
                        }
                        else
                        {
                            version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                + UInt32.Parse(main_version[2]) * 100 + (99 - UInt32.Parse(main_version[3])) * 1;
                        }

                        // A capri major of "220" keeps the small scale, a*1000000 + b*1000 + c.
                        if (capri_version[0].CompareTo("220") == 0)
                        {
                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                + UInt64.Parse(capri_version[2]) * 1;
                        }
                        else
                        {
                            // Other capri versions change scale at a threshold chosen by the
                            // current carrier, not by the entry's carrier. At or below the
                            // threshold the small scale applies; above it every term is 1000 times
                            // larger. For the first named carrier, 002.001_002 weighs 2001002 and
                            // 002.001_003 weighs 2001003000, so a "220" entry (about 220 million)
                            // ranks between them.
                            if (current_carrier.CompareTo("VERIZON") == 0)
                            {
                                if (version.capri_version.CompareTo("002.001_002") <= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                        + UInt64.Parse(capri_version[2]) * 1;
                                }
                                else if (version.capri_version.CompareTo("002.001_003") >= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                        + UInt64.Parse(capri_version[2]) * 1000;
                                }
                            }
                            else if (current_carrier.CompareTo("ATT") == 0)
                            {
                                if (version.capri_version.CompareTo("002.001_001") <= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                        + UInt64.Parse(capri_version[2]) * 1;
                                }
                                else if (version.capri_version.CompareTo("002.001_002") >= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                        + UInt64.Parse(capri_version[2]) * 1000;
                                }
                            }
                            else
                            {
                                if (version.capri_version.CompareTo("002.000_001") <= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                        + UInt64.Parse(capri_version[2]) * 1;
                                }
                                else if (version.capri_version.CompareTo("002.000_002") >= 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                        + UInt64.Parse(capri_version[2]) * 1000;
                                }
                            }
                        }
                    }
                    else
                    {
                        version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                               + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;

                        version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                              + UInt64.Parse(capri_version[2]) * 1;
                    }

                    unsorted_version_info.Add(version_in_file_info);
                }
            }

            // Image files are scanned only when the list is non-empty. Module PRIs above are
            // candidates either way.
            if (all_files.Count != 0)
            {
                // MCF entries get the same candidate test, model filter and weights as module
                // PRIs, but carry the image path.
                var mcf_files = from f in all_files
                                where f.type == Declaration.Image_Type.MCF_TYPE
                                select f;

                foreach (Declaration.Image_Info mcf_info in mcf_files)
                {
                    foreach (Declaration.Carrier_Pri_Version mcf_carrier in mcf_info.carrier_version)
                    {
                        if (mcf_carrier.carrier_name.CompareTo(current_carrier) == 0 ||
                           (string.IsNullOrEmpty(foundVersion) && automation == true
                            && (ready_state != MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED
                            && ((mcf_carrier.carrier_name.CompareTo("GENERIC") == 0 && genericPrefVer.CompareTo("0") != 0)
                            || (mcf_carrier.carrier_name.CompareTo("PTCRB") == 0 && ptcrbPrefVer.CompareTo("0") != 0)))))
                        {
                            if (model_name.CompareTo("EM7595") == 0 && !(VersionCompare(mcf_carrier.version, "02.00.00.00") >= 0))
                                continue;

                            Declaration.Version_In_File version_in_file_info;

                            version_in_file_info.full_filename = mcf_info.full_filename;
                            version_in_file_info.type = Declaration.Image_Type.MCF_TYPE;

                            version_in_file_info.carrier_info.carrier_name = mcf_carrier.carrier_name;
                            version_in_file_info.carrier_info.version = mcf_carrier.version;
                            version_in_file_info.carrier_info.capri_version = mcf_carrier.capri_version;

                            version_in_file_info.main_weighted = 0;
                            version_in_file_info.ca_weighted = 0;

                            string[] main_version = mcf_carrier.version.Split('.');
                            // A two-part carrier string has no capri version; it weighs as 000.000_000.
                            string[] capri_version = (string.IsNullOrEmpty(mcf_carrier.capri_version) ? "000.000_000" : mcf_carrier.capri_version).Split('.', '_');

                            if (model_name.CompareTo("EM7590") == 0 || model_name.CompareTo("EM7595") == 0)
                            {
                                if (VersionCompare(mcf_carrier.version, "02.01.03.00") >= 0)
                                {
                                    version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                       + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;
                                }
                                else
                                {
                                    version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                        + UInt32.Parse(main_version[2]) * 100 + (99 - UInt32.Parse(main_version[3])) * 1;
                                }

                                if (capri_version[0].CompareTo("220") == 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                        + UInt64.Parse(capri_version[2]) * 1;
                                }
                                else
                                {
                                    if (current_carrier.CompareTo("VERIZON") == 0)
                                    {
                                        if (mcf_carrier.capri_version.CompareTo("002.001_002") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                            + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (mcf_carrier.capri_version.CompareTo("002.001_003") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                    else if (current_carrier.CompareTo("ATT") == 0)
                                    {
                                        if (mcf_carrier.capri_version.CompareTo("002.001_001") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                                + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (mcf_carrier.capri_version.CompareTo("002.001_002") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                    else
                                    {
                                        if (mcf_carrier.capri_version.CompareTo("002.000_001") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                                + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (mcf_carrier.capri_version.CompareTo("002.000_002") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                       + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;

                                version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                      + UInt64.Parse(capri_version[2]) * 1;
                            }

                            unsorted_version_info.Add(version_in_file_info);
                        }
                    }
                }

                // SOP images are weighed the same way but tagged SOP_TYPE, which makes the
                // selection loop treat each as a complete bundle.
                var sop_files = from f in all_files
                                where f.type == Declaration.Image_Type.SOP_TYPE
                                select f;

                foreach (Declaration.Image_Info sop_info in sop_files)
                {
                    foreach (Declaration.Carrier_Pri_Version sop_carrier in sop_info.carrier_version)
                    {
                        if (sop_carrier.carrier_name.CompareTo(current_carrier) == 0 ||
                           (string.IsNullOrEmpty(foundVersion) && automation == true
                            && (ready_state != MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED
                            && ((sop_carrier.carrier_name.CompareTo("GENERIC") == 0 && genericPrefVer.CompareTo("0") != 0)
                            || (sop_carrier.carrier_name.CompareTo("PTCRB") == 0 && ptcrbPrefVer.CompareTo("0") != 0)))))
                        {
                            if (model_name.CompareTo("EM7595") == 0 && !(VersionCompare(sop_carrier.version, "02.00.00.00") >= 0))
                                continue;

                            Declaration.Version_In_File version_in_file_info;

                            version_in_file_info.full_filename = sop_info.full_filename;
                            version_in_file_info.type = Declaration.Image_Type.SOP_TYPE;

                            version_in_file_info.carrier_info.carrier_name = sop_carrier.carrier_name;
                            version_in_file_info.carrier_info.version = sop_carrier.version;
                            version_in_file_info.carrier_info.capri_version = sop_carrier.capri_version;

                            version_in_file_info.main_weighted = 0;
                            version_in_file_info.ca_weighted = 0;

                            string[] main_version = sop_carrier.version.Split('.');
                            // A two-part carrier string has no capri version; it weighs as 000.000_000.
                            string[] capri_version = (string.IsNullOrEmpty(sop_carrier.capri_version) ? "000.000_000" : sop_carrier.capri_version).Split('.', '_');

                            if (model_name.CompareTo("EM7590") == 0 || model_name.CompareTo("EM7595") == 0)
                            {
                                if (VersionCompare(sop_carrier.version, "02.01.03.00") >= 0)
                                    version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                    + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;
                                else
                                    version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                    + UInt32.Parse(main_version[2]) * 100 + (99 - UInt32.Parse(main_version[3])) * 1;

                                if (capri_version[0].CompareTo("220") == 0)
                                {
                                    version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                        + UInt64.Parse(capri_version[2]) * 1;
                                }
                                else
                                {
                                    if (current_carrier.CompareTo("VERIZON") == 0)
                                    {
                                        if (sop_carrier.capri_version.CompareTo("002.001_002") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                                + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (sop_carrier.capri_version.CompareTo("002.001_003") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                    else if (current_carrier.CompareTo("ATT") == 0)
                                    {
                                        if (sop_carrier.capri_version.CompareTo("002.001_001") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                                + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (sop_carrier.capri_version.CompareTo("002.001_002") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                    else
                                    {
                                        if (sop_carrier.capri_version.CompareTo("002.000_001") <= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                                + UInt64.Parse(capri_version[2]) * 1;
                                        }
                                        else if (sop_carrier.capri_version.CompareTo("002.000_002") >= 0)
                                        {
                                            version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000000 + UInt64.Parse(capri_version[1]) * 1000000
                                                + UInt64.Parse(capri_version[2]) * 1000;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                version_in_file_info.main_weighted = UInt32.Parse(main_version[0]) * 1000000 + UInt32.Parse(main_version[1]) * 10000
                                       + UInt32.Parse(main_version[2]) * 100 + UInt32.Parse(main_version[3]) * 1;

                                version_in_file_info.ca_weighted = UInt64.Parse(capri_version[0]) * 1000000 + UInt64.Parse(capri_version[1]) * 1000
                                      + UInt64.Parse(capri_version[2]) * 1;
                            }

                            unsorted_version_info.Add(version_in_file_info);
                        }
                    }
                }
            }

            // An order is built only when some candidate exists. Otherwise sorted_version_info
            // stays null and the selection loop is skipped.
            if (unsorted_version_info.Count != 0)
            {
                // Candidates are grouped by carrier name, with the current carrier's group first.
                // The other groups follow by name, descending when is_NAM is set and ascending
                // otherwise. With current carrier X and others A and B, NAM gives X, B, A and the
                // rest gives X, A, B. Within a group, the highest main weight and then the highest
                // capri weight come first.
                if (is_NAM)
                {
                    sorted_version_info = from g in unsorted_version_info
                                          group g by g.carrier_info.carrier_name
                                          into grp
                                          orderby (grp.Key == current_carrier) ? 1 : 0 descending, grp.Key descending
                                          from c in (from x in grp
                                                     orderby x.main_weighted descending, x.ca_weighted descending
                                                     select x)
                                          select c;
                }
                else
                {
                    sorted_version_info = from g in unsorted_version_info
                                          group g by g.carrier_info.carrier_name
                                          into grp
                                          orderby (grp.Key == current_carrier) ? 1 : 0 descending, grp.Key
                                          from c in (from x in grp
                                                     orderby x.main_weighted descending, x.ca_weighted descending
                                                     select x)
                                          select c;
                }

                Declaration._logWriter.DebugLog("All MCF versions of " + current_carrier + " sort by descending:");

                // The query is deferred, so it runs again in the selection loop. The unsorted list
                // does not change in between, so both passes see the same order.
                foreach (Declaration.Version_In_File vif in sorted_version_info)
                {
                    Declaration._logWriter.DebugLog(string.Format("weighted: {0}, ca_weighted: {1}, version: {2}, capri_ver: {3}, type: {4}, file: {5}",
                        vif.main_weighted, vif.ca_weighted, vif.carrier_info.version, vif.carrier_info.capri_version,
                        vif.type.ToString(), Path.GetFileName(vif.full_filename)));
                }
            }
            else
            {
                Declaration._logWriter.DebugLog("Cannot find applicable version for " + current_carrier + " to upgrade.");
            }

            if (sorted_version_info != null)
            {
                foreach (Declaration.Version_In_File version_in_file_info in sorted_version_info)
                {
                    if (string.IsNullOrEmpty(foundVersion))
                    {
                        if ((current_carrier_in_module.CompareTo(version_in_file_info.carrier_info.carrier_name)) == 0
                            && VersionCompare(current_firmware_ver + "_" + current_capri_ver_in_module, version_in_file_info.carrier_info.version + "_" + version_in_file_info.carrier_info.capri_version) >= 0
                            && !mis_matched)
                        {
                            Declaration._logWriter.DebugLog("Current version of " + current_carrier_in_module + " in module is equal to or newer than found one. No need upgrade.");

                            break;
                        }
                    }
                    else if ((current_carrier_in_module.CompareTo(version_in_file_info.carrier_info.carrier_name)) == 0
                            && (VersionCompare(current_firmware_ver, foundVersion) == 0
                            && VersionCompare(current_firmware_ver, version_in_file_info.carrier_info.version) == 0
                            && VersionCompare(current_capri_ver_in_module, version_in_file_info.carrier_info.capri_version) >= 0
                            || (VersionCompare(current_capri_ver_in_module, foundVersion) == 0
                            && VersionCompare(current_capri_ver_in_module, version_in_file_info.carrier_info.capri_version) == 0
                            && VersionCompare(current_firmware_ver, version_in_file_info.carrier_info.version) >= 0))
                            && !mis_matched)
                    {
                        Declaration._logWriter.DebugLog("Current version is already preferred.");

                        return new List<string>();
                    }

                    // A candidate is taken when its carrier is current and the preference is empty
                    // or equals its firmware or capri version. A fallback carrier is taken when
                    // its own preference matches in the same way.
                    if ((version_in_file_info.carrier_info.carrier_name.CompareTo(current_carrier) == 0
                        && (string.IsNullOrEmpty(foundVersion) || VersionCompare(foundVersion, version_in_file_info.carrier_info.version) == 0
                        || VersionCompare(foundVersion, version_in_file_info.carrier_info.capri_version) == 0))
                        || (version_in_file_info.carrier_info.carrier_name.CompareTo("PTCRB") == 0
                        && (string.IsNullOrEmpty(ptcrbPrefVer) || VersionCompare(ptcrbPrefVer, version_in_file_info.carrier_info.version) == 0
                        || VersionCompare(ptcrbPrefVer, version_in_file_info.carrier_info.capri_version) == 0))
                        || (version_in_file_info.carrier_info.carrier_name.CompareTo("GENERIC") == 0
                        && (string.IsNullOrEmpty(genericPrefVer) || VersionCompare(genericPrefVer, version_in_file_info.carrier_info.version) == 0
                        || VersionCompare(genericPrefVer, version_in_file_info.carrier_info.capri_version) == 0)))
                    {
                        // A module PRI is recorded as a marker rather than a path.
                        if (version_in_file_info.full_filename.Contains("InModule"))
                        {
                            matchedFound |= Declaration.MatchedFound.PRI_Found;
                            foundFiles.Add("PRI_" + version_in_file_info.full_filename);
                            Declaration._logWriter.DebugLog(version_in_file_info.carrier_info.carrier_name + " with v" 
                                + version_in_file_info.carrier_info.version + "_" + version_in_file_info.carrier_info.capri_version
                                + " in module is candidate version. Then look up the fw in module.");
                        }
                        else if (version_in_file_info.type == Declaration.Image_Type.MCF_TYPE)
                        {
                            matchedFound |= Declaration.MatchedFound.MCF_Found;

                            Declaration._logWriter.DebugLog(version_in_file_info.carrier_info.carrier_name + " with v" 
                                + version_in_file_info.carrier_info.version + "_" + version_in_file_info.carrier_info.capri_version
                                + " in " + Path.GetFileName(version_in_file_info.full_filename)  + " is candidate version. Then look up the fw in module.");

                            foundFiles.Add(version_in_file_info.full_filename);
                        }

                        // Once a configuration is found, firmware with the identical version
                        // string is sought first in the module's slots, then in FWI images on the
                        // host.
                        if ((matchedFound & Declaration.MatchedFound.PRI_Found) == Declaration.MatchedFound.PRI_Found || (matchedFound & Declaration.MatchedFound.MCF_Found) == Declaration.MatchedFound.MCF_Found)
                        {
                            foreach (Declaration.Fw_Slot_Info fw_slot in fw_infos)
                            {
                                if (fw_slot.version.CompareTo(version_in_file_info.carrier_info.version) == 0)
                                {
                                    Declaration._logWriter.DebugLog("Got the FW with ver." + version_in_file_info.carrier_info.version + " in module.");
                                    foundFiles.Add("FW_" + fw_slot.version + "_InModule");
                                    matchedFound |= Declaration.MatchedFound.FW_Slot_Found;
                                    foundVersion = version_in_file_info.carrier_info.version;

                                    break;
                                }
                            }

                            // Whether the pair is complete is decided by looking up the low 8 bits
                            // of the flags in Declaration.bothFound. A hit ends the selection loop
                            // with the entries gathered so far.
                            if (Array.IndexOf(Declaration.bothFound, (int)matchedFound & 0xFF) != -1)
                            {
                                if ((matchedFound & Declaration.MatchedFound.MCF_Found) == Declaration.MatchedFound.MCF_Found)
                                    Declaration._logWriter.DebugLog("Got the both target image from MCF file and FW slot.");
                                else if ((matchedFound & Declaration.MatchedFound.PRI_Found) == Declaration.MatchedFound.PRI_Found)
                                    Declaration._logWriter.DebugLog("Got the both target image from PRI and FW slot. Change the carrier directly.");

                                foundVersion = version_in_file_info.carrier_info.version;
                                break;
                            }

                            Declaration._logWriter.DebugLog("No found FW with ver." + version_in_file_info.carrier_info.version + " in module. Look up the fw in the host.");

                            var files = from f in all_files
                                        where f.type == Declaration.Image_Type.FWI_TYPE
                                        select f;

                            // The first matching version in each FWI file is taken, and bothFound
                            // is checked after each file.
                            foreach (Declaration.Image_Info fwi_file in files)
                            {
                                foreach (string fw_info in fwi_file.fwi_version)
                                {
                                    if (fw_info.CompareTo(version_in_file_info.carrier_info.version) == 0)
                                    {
                                        Declaration._logWriter.DebugLog("Got the target FWI file: " + Path.GetFileName(fwi_file.full_filename));
                                        foundFiles.Add(fwi_file.full_filename);
                                        matchedFound |= Declaration.MatchedFound.FWI_Found;
                                        break;
                                    }
                                }

                                if (Array.IndexOf(Declaration.bothFound, (int)matchedFound & 0xFF) != -1)
                                {
                                    if ((matchedFound & Declaration.MatchedFound.MCF_Found) == Declaration.MatchedFound.MCF_Found)
                                        Declaration._logWriter.DebugLog("Got the both target image from MCF and FWI file.");
                                    else if ((matchedFound & Declaration.MatchedFound.PRI_Found) == Declaration.MatchedFound.PRI_Found)
                                        Declaration._logWriter.DebugLog("Got the both target image from PRI slot and FWI file.");

                                    foundVersion = version_in_file_info.carrier_info.version;
                                    break;
                                }
                            }

                            // The inner break leaves only the FWI loop. This repeated check leaves
                            // the candidate loop as well.
                            if (Array.IndexOf(Declaration.bothFound, (int)matchedFound & 0xFF) != -1)
                                break;

                            Declaration._logWriter.DebugLog("No found FW with ver." + version_in_file_info.carrier_info.version + " in host. Give up this version combination.");

                            // No firmware was found for this configuration. The PRI and MCF bits
                            // are cleared and the latest entry in foundFiles is dropped before the
                            // next candidate is tried.
                            matchedFound &= ~(Declaration.MatchedFound.PRI_Found | Declaration.MatchedFound.MCF_Found);

                            if (foundFiles.Count > 0)
                                foundFiles.RemoveAt(foundFiles.Count - 1);
                        }

                        // An SOP candidate replaces everything gathered earlier. The flags are
                        // reset to SOP_Found alone, and its path becomes the only entry.
                        if (Declaration.Image_Type.SOP_TYPE == version_in_file_info.type)
                        {
                            matchedFound = Declaration.MatchedFound.SOP_Found;

                            Declaration._logWriter.DebugLog("Got the target SOP file: " +  Path.GetFileName(version_in_file_info.full_filename));

                            foundFiles.Clear();
                            foundFiles.Add(version_in_file_info.full_filename);
                            foundVersion = version_in_file_info.carrier_info.version;
                            break;
                        }
                    }
                }
            }

            // When an MCF image was chosen, the in-module markers are removed, so the list holds
            // only host paths. The flags still show whether the firmware came from a slot.
            if ((matchedFound & Declaration.MatchedFound.MCF_Found) == Declaration.MatchedFound.MCF_Found)
            {
                foundFiles.RemoveAll(item => item.Contains("InModule"));
            }

            return foundFiles;
        }

        internal Declaration.VersionFormat GetVersionFormat(string version)
        {
            var arr = version.Split('.', '_');

            if (arr.Count() == 2)
            {
                return Declaration.VersionFormat.Qcn;
            }
            else if (arr.Count() == 3)
            {
                return Declaration.VersionFormat.Oem;
            }
            else if (arr.Count() == 4)
            {
                return Declaration.VersionFormat.Fwi;
            }
            else if (arr.Count() == 7)
            {
                return Declaration.VersionFormat.Fwi_CaPri;
            }

            return Declaration.VersionFormat.Unknown;
        }

        /// <summary>
        /// Returns 1, 0 or -1 when curr_ver is newer than, equal to or older than comp_ver, and
        /// null when it cannot compare. With format left Unknown, both formats are detected and
        /// must match. With an explicit format, no check is made and both strings are parsed in
        /// that format. carrier only affects the configured-model rules for a "220" capri major.
        /// </summary>
        internal int? VersionCompare(string curr_ver, string comp_ver, Declaration.VersionFormat format = Declaration.VersionFormat.Unknown, string carrier = null)
        {
            Declaration.VersionFormat v1_format = Declaration.VersionFormat.Unknown;
            Declaration.VersionFormat v2_format = Declaration.VersionFormat.Unknown;

            if (format == Declaration.VersionFormat.Unknown)
            {
                v1_format = GetVersionFormat(curr_ver);
                v2_format = GetVersionFormat(comp_ver);

                if (v1_format == Declaration.VersionFormat.Unknown || v2_format == Declaration.VersionFormat.Unknown)
                {
                    Declaration._logWriter.ErrorLog("Either curr_ver: " + curr_ver + " or comp_ver: " + comp_ver + " is unknown. Cannot compare.");
                    return null;
                }

                if (v1_format != v2_format)
                {
                    Declaration._logWriter.ErrorLog("The version format of curr_ver: " + curr_ver + " and comp_ver: " + comp_ver + " are different.");
                    return null;
                }
            }

            // With an explicit format, v1_format stays Unknown, so each branch also tests format
            // directly.
            if (v1_format == Declaration.VersionFormat.Fwi || format == Declaration.VersionFormat.Fwi
                || v1_format == Declaration.VersionFormat.Fwi_CaPri || format == Declaration.VersionFormat.Fwi_CaPri)
            {
                // Parts 0-3 are the firmware version. In the seven-part form, parts 4-6 are the
                // capri version.
                string[] item1 = curr_ver.Split('.', '_');
                string[] item2 = comp_ver.Split('.', '_');

                UInt32 curr_firm_ver = 0;
                UInt32 comp_firm_ver = 0;

                // For the configured model this applies the same 99-minus rule as the weights in
                // GetProperCa_FwFiles. From 2.1.3 onward the last field counts upward; earlier
                // versions count it downward.
                if (Declaration._settings.Mbim.Model.ToString().CompareTo("EM7590") == 0)
                {
                    // True for majors above 2, for major 2 with minor above 1, and for 2.1 with
                    // patch 3 or more. So 02.01.02.xx takes the 99-minus branch.
                    if (UInt32.Parse(item1[0]) > 2 || (((UInt32.Parse(item1[0]) >= 2) && (UInt32.Parse(item1[1]) > 1)) ||
                       ((UInt32.Parse(item1[0]) >= 2) && (UInt32.Parse(item1[1]) >= 1) && (UInt32.Parse(item1[2]) >= 3))))
                    {
                        curr_firm_ver = UInt32.Parse(item1[0]) * 1000000 + UInt32.Parse(item1[1]) * 10000 + UInt32.Parse(item1[2]) * 100 + UInt32.Parse(item1[3]);
                    }
                    else
                    {
                        curr_firm_ver = UInt32.Parse(item1[0]) * 1000000 + UInt32.Parse(item1[1]) * 10000 + UInt32.Parse(item1[2]) * 100 + (99 - UInt32.Parse(item1[3]));
                    }

                    if (UInt32.Parse(item2[0]) > 2 || (((UInt32.Parse(item2[0]) >= 2) && (UInt32.Parse(item2[1]) > 1)) ||
                       ((UInt32.Parse(item2[0]) >= 2) && (UInt32.Parse(item2[1]) >= 1) && (UInt32.Parse(item2[2]) >= 3))))
                    {
                        comp_firm_ver = UInt32.Parse(item2[0]) * 1000000 + UInt32.Parse(item2[1]) * 10000 + UInt32.Parse(item2[2]) * 100 + UInt32.Parse(item2[3]);
                    }
                    else
                    {
                        comp_firm_ver = UInt32.Parse(item2[0]) * 1000000 + UInt32.Parse(item2[1]) * 10000 + UInt32.Parse(item2[2]) * 100 + (99 - UInt32.Parse(item2[3]));
                    }
                }
                else
                {
                    curr_firm_ver = UInt32.Parse(item1[0]) * 1000000 + UInt32.Parse(item1[1]) * 10000 + UInt32.Parse(item1[2]) * 100 + UInt32.Parse(item1[3]);
                    comp_firm_ver = UInt32.Parse(item2[0]) * 1000000 + UInt32.Parse(item2[1]) * 10000 + UInt32.Parse(item2[2]) * 100 + UInt32.Parse(item2[3]);
                }

                if (curr_firm_ver > comp_firm_ver)
                {
                    return 1;
                }
                else if (curr_firm_ver == comp_firm_ver)
                {
                    // Equal firmware with both strings in four-part form is a full match.
                    // Otherwise both are expected to carry the seven-part capri suffix.
                    if (item1.Count() == 4 && item2.Count() == 4)
                    {
                        return 0;
                    }

                    UInt32 curr_capri_ver = 0;
                    UInt32 comp_capri_ver = 0;

                    if (Declaration._settings.Mbim.Model.ToString().CompareTo("EM7590") == 0)
                    {
                        // When exactly one side has a "220" capri major, the sides are ranked by
                        // threshold, not by number. The "220" side is newer than a version at or
                        // below the carrier's low threshold and older than one at or above its
                        // high threshold. Anything else falls through to the numeric comparison.
                        if (carrier?.CompareTo("VERIZON") == 0)
                        {
                            if (item1[4].CompareTo("220") == 0 && item2[4].CompareTo("220") != 0)
                            {
                                if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.001_002") <= 0)
                                    return 1;
                                else if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.001_003") >= 0)
                                    return -1;
                            }
                            if (item1[4].CompareTo("220") != 0 && item2[4].CompareTo("220") == 0)
                            {
                                if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.001_002") <= 0)
                                    return -1;
                                else if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.001_003") >= 0)
                                    return 1;
                            }
                        }
                        else if (carrier?.CompareTo("ATT") == 0)
                        {
                            if (item1[4].CompareTo("220") == 0 && item2[4].CompareTo("220") != 0)
                            {
                                if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.001_001") <= 0)
                                    return 1;
                                else if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.001_002") >= 0)
                                    return -1;
                            }
                            if (item1[4].CompareTo("220") != 0 && item2[4].CompareTo("220") == 0)
                            {
                                if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.001_001") <= 0)
                                    return -1;
                                else if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.001_002") >= 0)
                                    return 1;
                            }
                        }
                        else
                        {
                            // Without a carrier, or for any other carrier, the thresholds are
                            // 002.000_001 and 002.000_002.
                            if (item1[4].CompareTo("220") == 0 && item2[4].CompareTo("220") != 0)
                            {
                                if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.000_001") <= 0)
                                    return 1;
                                else if ((item2[4] + "." + item2[5] + "_" + item2[6]).CompareTo("002.000_002") >= 0)
                                    return -1;
                            }
                            if (item1[4].CompareTo("220") != 0 && item2[4].CompareTo("220") == 0)
                            {
                                if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.000_001") <= 0)
                                    return -1;
                                else if ((item1[4] + "." + item1[5] + "_" + item1[6]).CompareTo("002.000_002") >= 0)
                                    return 1;
                            }
                        }
                    }

                    // Capri weight is a*1000000 + b*1000 + c, so 002.001_003 gives 2001003.
                    curr_capri_ver = UInt32.Parse(item1[4]) * 1000000 + UInt32.Parse(item1[5]) * 1000 + UInt32.Parse(item1[6]);
                    comp_capri_ver = UInt32.Parse(item2[4]) * 1000000 + UInt32.Parse(item2[5]) * 1000 + UInt32.Parse(item2[6]);

                    if (curr_capri_ver > comp_capri_ver)
                    {
                        return 1;
                    }
                    else if (curr_capri_ver == comp_capri_ver)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }

                }
                else
                {
                    // curr_firm_ver is below comp_firm_ver.
                    return -1;
                }
            }
            else if (v1_format == Declaration.VersionFormat.Oem || format == Declaration.VersionFormat.Oem)
            {
                // OEM versions have three parts and follow the same "220" threshold rule before
                // the numeric weights. For example, with no carrier on the configured model,
                // 220.001_005 against 002.001_000 returns -1, because 002.001_000 is at or above
                // 002.000_002.
                string[] item1 = curr_ver.Split('.', '_');
                string[] item2 = comp_ver.Split('.', '_');

                UInt32 curr_oem_ver = 0;
                UInt32 comp_oem_ver = 0;

                if (Declaration._settings.Mbim.Model.ToString().CompareTo("EM7590") == 0)
                {
                    if (carrier?.CompareTo("VERIZON") == 0)
                    {
                        if (item1[0].CompareTo("220") == 0 && item2[0].CompareTo("220") != 0)
                        {
                            // These whole-string comparisons rely on fields of the same width with
                            // zero padding.
                            if (comp_ver.CompareTo("002.001_002") <= 0)
                                return 1;
                            else if (comp_ver.CompareTo("002.001_003") >= 0)
                                return -1;
                        }
                        if (item1[0].CompareTo("220") != 0 && item2[0].CompareTo("220") == 0)
                        {
                            if (curr_ver.CompareTo("002.001_002") <= 0)
                                return -1;
                            else if (curr_ver.CompareTo("002.001_003") >= 0)
                                return 1;
                        }
                    }
                    else if (carrier?.CompareTo("ATT") == 0)
                    {
                        if (item1[0].CompareTo("220") == 0 && item2[0].CompareTo("220") != 0)
                        {
                            if (comp_ver.CompareTo("002.001_001") <= 0)
                                return 1;
                            else if (comp_ver.CompareTo("002.001_002") >= 0)
                                return -1;
                        }
                        if (item1[0].CompareTo("220") != 0 && item2[0].CompareTo("220") == 0)
                        {
                            if (curr_ver.CompareTo("002.001_001") <= 0)
                                return -1;
                            else if (curr_ver.CompareTo("002.001_002") >= 0)
                                return 1;
                        }
                    }
                    else
                    {
                        if (item1[0].CompareTo("220") == 0 && item2[0].CompareTo("220") != 0)
                        {
                            if (comp_ver.CompareTo("002.000_001") <= 0)
                                return 1;
                            else if (comp_ver.CompareTo("002.000_002") >= 0)
                                return -1;
                        }
                        if (item1[0].CompareTo("220") != 0 && item2[0].CompareTo("220") == 0)
                        {
                            if (curr_ver.CompareTo("002.000_001") <= 0)
                                return -1;
                            else if (curr_ver.CompareTo("002.000_002") >= 0)
                                return 1;
                        }
                    }
                }

                // Weight is a*1000000 + b*1000 + c, so 002.000_003 gives 2000003.
                curr_oem_ver = UInt32.Parse(item1[0]) * 1000000 + UInt32.Parse(item1[1]) * 1000 + UInt32.Parse(item1[2]);
                comp_oem_ver = UInt32.Parse(item2[0]) * 1000000 + UInt32.Parse(item2[1]) * 1000 + UInt32.Parse(item2[2]);

                if (curr_oem_ver > comp_oem_ver)
                {
                    return 1;
                }
                else if (curr_oem_ver == comp_oem_ver)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (v1_format == Declaration.VersionFormat.Qcn || format == Declaration.VersionFormat.Qcn)
            {
                // Qcn splits on '.' only and weighs a*1000000 + b*1000, so 3.10 gives 3010000.
                string[] item1 = curr_ver.Split('.');
                string[] item2 = comp_ver.Split('.');

                UInt32 curr_ver_num = 0;
                UInt32 comp_ver_num = 0;

                curr_ver_num = UInt32.Parse(item1[0]) * 1000000 + UInt32.Parse(item1[1]) * 1000;
                comp_ver_num = UInt32.Parse(item2[0]) * 1000000 + UInt32.Parse(item2[1]) * 1000;

                if (curr_ver_num > comp_ver_num)
                {
                    return 1;
                }
                else if (curr_ver_num == comp_ver_num)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }

            // Reached only for an explicit format that none of the branches handle.
            return null;
        }
    }
}
