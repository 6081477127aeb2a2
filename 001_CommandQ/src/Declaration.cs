/*
 * Holds the shared vocabulary of CommandQ: command and result-code enums, registry-key and
 * image-match enums, the data shapes passed into and out of commands, and an immutable settings
 * tree. Two static fields, _logWriter and _settings, are process-wide state that other CommandQ
 * code reads directly. Fastboot, for one, logs through _logWriter and starts the program at
 * _settings.Fastboot.FastbootPath, so both must be assigned before any command runs. Several enums
 * carry a second set of names that alias the first by value, so a cast integer matches either
 * name.
 */
using LogWriter;
using System;
using System.Collections.Generic;

namespace CommandQ
{
    /// <summary>
    /// The commands, result codes, registry keys, data shapes and settings shared by CommandQ and
    /// the programs that queue its commands.
    /// </summary>
    public static class Declaration
    {
        /// <summary>
        /// Assigned by the host program; Fastboot calls its methods without a null check.
        /// </summary>
        public static ILogWriter _logWriter;
        /// <summary>
        /// One Settings for the process; its parts are get-only, so changing a value means
        /// assigning a new Settings here.
        /// </summary>
        public static Settings _settings;

        /// <summary>
        /// CMD_INVALID and COUNT are sentinels that executeCmd rejects. The names after COUNT are
        /// the service's names for the same commands; GetModelName to GetMisMatched is queued as one
        /// block, so CMD_GET_MODEL_NAME to CMD_GET_FW_IS_MISMATCHED must stay together in this order.
        /// </summary>
        public enum Cmds
        {
            /// <summary>
            /// Value 0, so an uninitialized Cmds field or default(Cmds) is this sentinel.
            /// </summary>
            CMD_INVALID,
            CMD_QMI_IS_CONNECT,
            CMD_QMI_IS_READY,
            CMD_MBIM_AT_IS_READY,
            CMD_SERIAL_AT_IS_READY,
            CMD_ARE_READY,
            CMD_GET_MODEL_NAME,
            CMD_GET_SW_VER,
            CMD_GET_FSN,
            CMD_GET_SKU,
            CMD_GET_OEM,
            CMD_GET_CURR_CARRIER,
            CMD_GET_CURR_MODULE_INFO,
            CMD_SET_AUTO_SIM_OFF,
            CMD_GET_FW_IS_MISMATCHED,
            CMD_GET_QCN,
            CMD_GET_PREF_MODULE_INFO,
            CMD_SET_PREF_MODULE_INFO,
            CMD_GET_GPS_ANTENNA,
            CMD_SET_GPS_ANTENNA,
            CMD_GET_USBCOMP,
            CMD_SET_USBCOMP,
            CMD_LIST_FIRMWARE,
            CMD_GETOEMPRIINFO,
            CMD_RESET,
            CMD_BOOTHOLD,
            CMD_READ_REGISTRY_KEY,
            CMD_LIST_ALL_IMAGE_FILES,
            CMD_GET_PROPER_OEM_FILE,
            CMD_GET_PROPER_CA_FW_FILES,
            CMD_PARSE_IMAGES,
            CMD_FASTBOOT_IS_READY,
            CMD_FASTBOOT_FLASH,
            CMD_DO_FLASH,
            CMD_ADD_FLOG,
            /// <summary>
            /// Equals 35: CMD_INVALID is 0 and CMD_ADD_FLOG is 34, so real commands lie strictly
            /// between 0 and COUNT.
            /// </summary>
            COUNT,

            /// <summary>
            /// Each alias takes its target's number: CheckQmiAtReady and CMD_ARE_READY are both 5,
            /// CheckMd5 and CMD_DO_FLASH both 33. C# does not define which of two equal names
            /// ToString returns, so compare values, not names.
            /// </summary>
            CheckQmiAtReady = CMD_ARE_READY,
            GetModelName = CMD_GET_MODEL_NAME,
            GetSwVersion = CMD_GET_SW_VER,
            GetFsn = CMD_GET_FSN,
            GetSku = CMD_GET_SKU,
            GetOemPriInfo = CMD_GET_OEM,
            GetCurrentCarrier = CMD_GET_CURR_CARRIER,
            GetModuleInfo = CMD_GET_CURR_MODULE_INFO,
            SetAutoSimOff = CMD_SET_AUTO_SIM_OFF,
            GetMisMatched = CMD_GET_FW_IS_MISMATCHED,
            GetRegKeys = CMD_READ_REGISTRY_KEY,
            GetUsbcomp = CMD_GET_USBCOMP,
            SetUsbcomp = CMD_SET_USBCOMP,
            /// <summary>
            /// GetModuleInfo_QC511 is 22 and OemGpsModeSwitching is 23, the values of
            /// CMD_LIST_FIRMWARE and CMD_GETOEMPRIINFO. Commands without an alias, such as
            /// CMD_QMI_IS_CONNECT, have only their CMD_ name.
            /// </summary>
            GetModuleInfo_QC511 = CMD_LIST_FIRMWARE,
            OemGpsModeSwitching = CMD_GETOEMPRIINFO,
            ResetModuleByQmi = CMD_RESET,
            ListImageFiles = CMD_LIST_ALL_IMAGE_FILES,
            GetProperOem = CMD_GET_PROPER_OEM_FILE,
            GetProperCaFw = CMD_GET_PROPER_CA_FW_FILES,
            SetPreferCarrier = CMD_SET_PREF_MODULE_INFO,
            FastBootFlashing = CMD_BOOTHOLD,
            GetFastbootDevices = CMD_FASTBOOT_IS_READY,
            FastBootFlashingFile = CMD_FASTBOOT_FLASH,
            CheckMd5 = CMD_DO_FLASH,
        }

        /// <summary>
        /// Errors are negative. TaskItem retries only -40 to -30: the codes of a module that is not
        /// ready or not answering yet.
        /// </summary>
        public enum ResultCode
        {
            /// <summary>
            /// A result of 1, 2 or 3 is not negative and so not an error, even though it is not
            /// SUCCESS.
            /// </summary>
            SUCCESS = 0,
            MODEM_VALUE_VALID = 1,
            AUTO_SIM_ALREADY_DISABLED = 2,
            MODEM_VALUE_INVALID = 3,
            FAIL = -1,
            INVALID_COMMAND = -2,
            INVALID_PARAM = -3,
            APP_RETURN_FAIL = -4,
            PARSE_VALUE_FAIL = -5,
            COM_NOT_EXIST = -6,
            COM_OPEN_FAIL = -7,
            COM_RET_DATA_EXCEPTION = -8,
            COM_CLOSE_FAIL = -9,
            APP_NO_IMPLEMENTATION = -10,
            /// <summary>
            /// All five codes from -30 to -34 lie in the retry band, including FASTBOOT_NO_DEVICE,
            /// which Fastboot.check_fastboot_ready returns while fastboot lists no device. Codes -1
            /// to -10 are outside the band and are not retried.
            /// </summary>
            APP_QMI_NOT_CONNECT = -30,
            APP_QMI_NO_RESPONSE = -31,
            APP_AT_NOT_READY = -32,
            APP_AT_NO_RESPONSE = -33,
            FASTBOOT_NO_DEVICE = -34,
        }

        /// <summary>
        /// The ready probes of CMD_ARE_READY as bits.
        /// </summary>
        public enum Ready_State
        {
            /// <summary>
            /// NONE (0) means no ready bit is set; BIT_0_SET is mask 0x01, tested with a bitwise
            /// AND.
            /// </summary>
            NONE = 0x00,
            BIT_0_SET = 0x01,
        }

        /// <summary>
        /// REGISTRY_KEY_ALL reads every other key; the camel-case names are the service's names
        /// for the same keys.
        /// </summary>
        public enum RegKey
        {
            /// <summary>
            /// Value 0, the same as none, so default(RegKey) and a default Get_Registry_Key_Input
            /// ask for every key.
            /// </summary>
            REGISTRY_KEY_ALL,
            REGISTRY_KEY_AUTO_SIM_MATCHED,
            REGISTRY_KEY_AUTO_FW_UPDATED,
            REGISTRY_KEY_DETECT_FOLDER,
            REGISTRY_KEY_PREFERRED_VER,
            REGISTRY_KEY_GENERIC_PREF_VER,
            REGISTRY_KEY_PTCRB_PREF_VER,
            REGISTRY_KEY_ALLOW_DOWNGRADE,
            REGISTRY_KEY_PREF_USBCOMP,
            REGISTRY_KEY_PREF_GPS_ANT,
            REGISTRY_KEY_ALLOW_OEM_UPGRADE,
            REGISTRY_KEY_SKU_ID,
            REGISTRY_KEY_EFS_UPDATED,

            /// <summary>
            /// These names share values with the keys above; for example, skuId and
            /// REGISTRY_KEY_SKU_ID are both 11.
            /// </summary>
            none = REGISTRY_KEY_ALL,
            autoSimMatched = REGISTRY_KEY_AUTO_SIM_MATCHED,
            autoFwUpdated = REGISTRY_KEY_AUTO_FW_UPDATED,
            detectFolder = REGISTRY_KEY_DETECT_FOLDER,
            preferredVer = REGISTRY_KEY_PREFERRED_VER,
            genericPrefVer = REGISTRY_KEY_GENERIC_PREF_VER,
            ptcrbPrefVer = REGISTRY_KEY_PTCRB_PREF_VER,
            allowDowngrade = REGISTRY_KEY_ALLOW_DOWNGRADE,
            prefUsbcomp = REGISTRY_KEY_PREF_USBCOMP,
            prefGpsAnt = REGISTRY_KEY_PREF_GPS_ANT,
            allowOemPriUpgrade = REGISTRY_KEY_ALLOW_OEM_UPGRADE,
            skuId = REGISTRY_KEY_SKU_ID,
            efsUpdated = REGISTRY_KEY_EFS_UPDATED,
        }

        /// <summary>
        /// What the image selection found. The low byte holds the carrier and firmware sources;
        /// OEM_Found lies above it.
        /// </summary>
        [Flags]
        public enum MatchedFound
        {
            /// <summary>
            /// Bits combine by OR: PRI_Found | FW_Slot_Found is 1 | 4 = 5, and adding OEM_Found
            /// (256) gives 261. These are the first and sixth entries of bothFound.
            /// </summary>
            No_Found = 0,
            PRI_Found = 1 << 0,
            MCF_Found = 1 << 1,
            FW_Slot_Found = 1 << 2,
            FWI_Found = 1 << 3,
            /// <summary>
            /// SOP_Found (16) stands alone in bothFound, while PRI or MCF pairs with FW_Slot or
            /// FWI; MCF_Found | FWI_Found is 2 | 8 = 10.
            /// </summary>
            SOP_Found = 1 << 4,
            /// <summary>
            /// Bit 8 is 256, outside the low byte, so masking with 0xFF drops it: 261 &amp; 0xFF =
            /// 5, the non-OEM form of the same set.
            /// </summary>
            OEM_Found = 1 << 8,

            /// <summary>
            /// Shorter names for the same bits; Oem | Pri | Fw is 0x105, the same 261.
            /// </summary>
            Oem = OEM_Found,
            Pri = PRI_Found,
            Fw = FW_Slot_Found,
        }

        /// <summary>
        /// The complete carrier-and-firmware sets, alone and with an OEM image. Index 0 (both already
        /// in the module) needs no flashing.
        /// </summary>
        public static readonly int[] bothFound =
        {
            (int)(MatchedFound.PRI_Found | MatchedFound.FW_Slot_Found),
            (int)(MatchedFound.PRI_Found | MatchedFound.FWI_Found),
            (int)(MatchedFound.MCF_Found | MatchedFound.FW_Slot_Found),
            (int)(MatchedFound.MCF_Found | MatchedFound.FWI_Found),
            (int)MatchedFound.SOP_Found,
            (int)(MatchedFound.PRI_Found | MatchedFound.FW_Slot_Found | MatchedFound.OEM_Found),
            (int)(MatchedFound.PRI_Found | MatchedFound.FWI_Found | MatchedFound.OEM_Found),
            (int)(MatchedFound.MCF_Found | MatchedFound.FW_Slot_Found | MatchedFound.OEM_Found),
            (int)(MatchedFound.MCF_Found | MatchedFound.FWI_Found | MatchedFound.OEM_Found),
            (int)(MatchedFound.SOP_Found | MatchedFound.OEM_Found),
        };

        /// <summary>
        /// Unknown is 0, the default. BuildId and CarrierPriVer share values with Fwi (3) and Oem
        /// (2), so a value stored under either name compares equal to the other.
        /// </summary>
        public enum VersionFormat
        {
            Unknown,
            Qcn,
            Oem,
            Fwi,
            Fwi_CaPri,

            BuildId = Fwi,
            CarrierPriVer = Oem,
        }

        /// <summary>
        /// UNKNOWN_TYPE is 0, so a default Image_Info or Version_In_File has this type until one is
        /// set.
        /// </summary>
        public enum Image_Type
        {
            UNKNOWN_TYPE,
            SOP_TYPE,
            MCF_TYPE,
            FWI_TYPE,
            OEM_TYPE,
        }

        /// <summary>
        /// As a struct with string fields, a default value holds null strings, not empty ones.
        /// </summary>
        public struct Mcc_Mnc_Carrier
        {
            public string mcc;
            public string mnc;
            public string carrier;
        }

        /// <summary>
        /// slot and lru are unsigned and start at 0, and actived starts false, in a default value.
        /// </summary>
        public struct Fw_Slot_Info
        {
            public uint slot;
            public string status;
            public uint lru;
            public string version;
            public bool actived;
        }

        public struct Carrier_Pri_Version
        {
            public string carrier_name;
            public string version;
            public string capri_version;
        }

        public struct Oem_Pri_Version
        {
            public string sku;
            public string version;
        }

        /// <summary>
        /// Pairs a file with one carrier entry; main_weighted is an unsigned 32-bit value and
        /// ca_weighted an unsigned 64-bit one, both 0 in a default value.
        /// </summary>
        public struct Version_In_File
        {
            public string full_filename;
            public Image_Type type;
            public Carrier_Pri_Version carrier_info;
            public uint main_weighted;
            public ulong ca_weighted;
        }

        /// <summary>
        /// The three lists are null in a default Image_Info, so each must be created before items
        /// are added. Copying the struct copies the list references, not the lists.
        /// </summary>
        public struct Image_Info
        {
            public string full_filename;
            public Image_Type type;
            public int pack_time;
            public List<string> fwi_version;
            public List<Oem_Pri_Version> oem_version;
            public List<Carrier_Pri_Version> carrier_version;
        }

        /// <summary>
        /// Matches the two out values of Fastboot.check_fastboot_ready: the first field of the
        /// first "fastboot devices" line ending in fastboot, and the first line of "fastboot
        /// --version".
        /// </summary>
        public struct Fastboot_Ready_Info
        {
            public string deviceSN;
            public string fastbootVer;
        }

        /// <summary>
        /// A default value has key REGISTRY_KEY_ALL and a null carrier.
        /// </summary>
        public struct Get_Registry_Key_Input
        {
            public RegKey key;
            public string carrier;
        }

        /// <summary>
        /// allImageFiles is null unless the caller sets it.
        /// </summary>
        public struct Get_Proper_Oem_input
        {
            public string currentOemPriVer;
            public string currentSku;
            public List<Image_Info> allImageFiles;
        }

        /// <summary>
        /// Gathers the module's state for firmware selection in one value: readyState from the MBN
        /// API, current versions and carriers, the mismatch flag, firmware slots, PRI entries and
        /// scanned files. Its three lists are null in a default value.
        /// </summary>
        public struct Get_Proper_CaFw_Input
        {
            public MbnApi.MBN_READY_STATE readyState;
            public string modelName;
            public string currentVer;
            public string currentCarrier;
            public string currentCarrierInModule;
            public bool currentCarrierIsNAM;
            public string currentCapriVerInModule;
            public bool misMatched;
            public List<Fw_Slot_Info> fwInfos;
            public List<Carrier_Pri_Version> priInfos;
            public List<Image_Info> allFiles;
        }

        /// <summary>
        /// A module model. ToString gives the 10-character model id that image headers carry.
        /// </summary>
        public sealed class ModelName
        {
            /// <summary>
            /// EM86xx is the only model declared, and its id is 10 characters.
            /// </summary>
            public static readonly ModelName EM86xx = new ModelName("EM8695MBIM");

            private readonly string id;

            /// <summary>
            /// Private, so the static fields are the only instances and models can be compared by
            /// reference.
            /// </summary>
            private ModelName(string id)
            {
                this.id = id;
            }

            public override string ToString()
            {
                return id;
            }
        }

        /// <summary>
        /// The model's folder name under the default image location.
        /// </summary>
        public enum extModelName
        {
            /// <summary>
            /// extEM86xx is 0 and the only member; Registry_Settings holds it as
            /// ImgPathByModelName.
            /// </summary>
            extEM86xx,
        }

        public class Fastboot_Settings
        {
            /// <summary>
            /// Fastboot.Run starts this path without a shell. If it cannot start, Run logs the
            /// exception and returns -1, which check_fastboot_ready and flash turn into FAIL.
            /// </summary>
            public string FastbootPath { get; }

            public Fastboot_Settings(string fastbootPath)
            {
                FastbootPath = fastbootPath;
            }
        }

        public class Hardware_ID
        {
            /// <summary>The modem port's hardware id, matched in Win32_POTSModem.DeviceID.</summary>
            public string ModemDeviceId { get; }
            /// <summary>The hardware id of the module when it runs as RmNet.</summary>
            public string RmNetDeviceId { get; }

            /// <summary>
            /// Stores both ids as given, with no checks.
            /// </summary>
            public Hardware_ID(string modemDeviceId, string rmNetDeviceId)
            {
                ModemDeviceId = modemDeviceId;
                RmNetDeviceId = rmNetDeviceId;
            }
        }

        public class Mbim_Settings
        {
            public ModelName Model { get; }
            public string DeviceServiceID { get; }
            public int QueryCommandID { get; }

            /// <summary>
            /// Stores its values as given; Model, unless null, is one of ModelName's static
            /// instances.
            /// </summary>
            public Mbim_Settings(ModelName model, string deviceServiceID, int queryCommandID)
            {
                Model = model;
                DeviceServiceID = deviceServiceID;
                QueryCommandID = queryCommandID;
            }
        }

        public class Registry_Settings
        {
            public string KeyPath { get; }
            public extModelName ImgPathByModelName { get; }

            /// <summary>
            /// Stores both values as given, with no checks.
            /// </summary>
            public Registry_Settings(string keyPath, extModelName imgPathByModelName)
            {
                KeyPath = keyPath;
                ImgPathByModelName = imgPathByModelName;
            }
        }

        /// <summary>
        /// All four properties are get-only, so a Settings is fixed once built.
        /// </summary>
        public class Settings
        {
            public Fastboot_Settings Fastboot { get; }
            public Hardware_ID Hwid { get; }
            public Mbim_Settings Mbim { get; }
            public Registry_Settings Registry { get; }

            public Settings(Fastboot_Settings fastboot, Hardware_ID hwid, Mbim_Settings mbim, Registry_Settings registry)
            {
                Fastboot = fastboot;
                Hwid = hwid;
                Mbim = mbim;
                Registry = registry;
            }
        }
    }
}
