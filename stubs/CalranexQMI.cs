// Stand-in for the module vendor's QMI library. It derives from CommandQ's internal QMI, so it is
// compiled into CommandQ. Every call answers from the [qmi] section of the simulated module's
// file (MbnApi.SimulatedModule); a value the file does not hold gives a non-success status, as a
// module without that QMI service would. Setters change the running module; BootHold and a reset
// act on it.
//   [qmi] keys: Model, FirmwareVersion, FSN, QCN, SKU, OemPriVersion, USBComposition, OemPriInfo,
//   FirmwareCurrent / FirmwarePreferred / PrefCarrierFw = fw, carrier, capri
//   FwSlot = slot, status, lru, version, active      CarrierPri = carrier, version, capri
//   AutoSim = mcc, mnc, carrier                      CarrierName = mcc, mnc, name
//   CustFeature.NAME = int                           CustomSetting.NAME = byte
using System;
using System.Collections.Generic;
using System.Linq;
using MbnApi;

namespace CommandQ
{
    using static Declaration;

    class CalranexQMI : QMI
    {
        private const uint QMI_ERR_NOT_SUPPORTED = 0x5E;

        private static uint Get(string interfaceId, string key, out string value)
        {
            value = Present(interfaceId) ? SimulatedModule.Value("qmi", key) : null;
            return value == null ? QMI_ERR_NOT_SUPPORTED : (uint)ResultStatus.SUCCESS;
        }

        private static List<string[]> Rows(string interfaceId, string key)
        {
            if (!Present(interfaceId))
            {
                return null;
            }
            List<string[]> rows = SimulatedModule.Values("qmi", key).Select(v => v.Split(',').Select(f => f.Trim()).ToArray()).ToList();
            return rows.Count == 0 ? null : rows;
        }

        private static uint Set(string interfaceId, string key, string value)
        {
            if (!Present(interfaceId) || SimulatedModule.Value("qmi", key) == null)
            {
                return QMI_ERR_NOT_SUPPORTED;
            }
            SimulatedModule.Set("qmi", key, value);
            return (uint)ResultStatus.SUCCESS;
        }

        /// <summary>QMI answers only for the module's interface while the file has a [qmi] section.</summary>
        private static bool Present(string interfaceId)
        {
            return !SimulatedModule.InBootHold && SimulatedModule.Sections("qmi").Count > 0
                && string.Compare(SimulatedModule.Value("module", "InterfaceID"), interfaceId, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static uint Triple(string interfaceId, string key, out string fw, out string carrier, out string capri)
        {
            List<string[]> rows = Rows(interfaceId, key);
            fw = carrier = capri = null;
            if (rows == null || rows[0].Length < 3)
            {
                return QMI_ERR_NOT_SUPPORTED;
            }
            fw = rows[0][0];
            carrier = rows[0][1];
            capri = rows[0][2];
            return (uint)ResultStatus.SUCCESS;
        }

        public override uint Connect(string interfaceId, uint svcCount, uint[] svcs, out IntPtr handle)
        {
            handle = Present(interfaceId) ? new IntPtr(1) : IntPtr.Zero;
            return Present(interfaceId) ? (uint)ResultStatus.SUCCESS : QMI_ERR_NOT_SUPPORTED;
        }

        public override uint Disconnect(IntPtr handle)
        {
            return (uint)ResultStatus.SUCCESS;
        }

        public override uint GetModelName(string interfaceId, out string model) { return Get(interfaceId, "Model", out model); }
        public override uint GetFirmwareVersion(string interfaceId, out string version) { return Get(interfaceId, "FirmwareVersion", out version); }
        public override uint GetFSN(string interfaceId, out string fsn) { return Get(interfaceId, "FSN", out fsn); }
        public override uint GetQCNVersion(string interfaceId, out string qcn) { return Get(interfaceId, "QCN", out qcn); }
        public override uint GetSku(string interfaceId, out string sku) { return Get(interfaceId, "SKU", out sku); }
        public override uint GetOEMPriVersion(string interfaceId, out string version) { return Get(interfaceId, "OemPriVersion", out version); }
        public override uint GetUSBComposition(string interfaceId, out string comp) { return Get(interfaceId, "USBComposition", out comp); }
        public override uint SetUSBComposition(string interfaceId, string comp) { return Set(interfaceId, "USBComposition", comp); }
        public override uint ReadOemPriInfo(string interfaceId, out string value) { return Get(interfaceId, "OemPriInfo", out value); }

        public override uint GetFirmwarePref(string interfaceId, out string prefFwVer, out string prefCarrier, out string prefCaPriVer)
        {
            return Triple(interfaceId, "FirmwarePreferred", out prefFwVer, out prefCarrier, out prefCaPriVer);
        }

        public override uint SetFirmwarePref(string interfaceId, string fwVer, string carrier, string caPriVer)
        {
            return Set(interfaceId, "FirmwarePreferred", fwVer + ", " + carrier + ", " + caPriVer);
        }

        public override uint GetFirmwareCurr(string interfaceId, out string currFwVer, out string currCarrier, out string currCaPriVer)
        {
            return Triple(interfaceId, "FirmwareCurrent", out currFwVer, out currCarrier, out currCaPriVer);
        }

        public override uint GetPrefCarrierFw(string interfaceId, out string currFwVer, out string currCarrier, out string currCaPriVer)
        {
            return Triple(interfaceId, "PrefCarrierFw", out currFwVer, out currCarrier, out currCaPriVer);
        }

        public override uint ListFirmware(string interfaceId, out List<Fw_Slot_Info> fwInfos, out List<Carrier_Pri_Version> priInfos)
        {
            List<string[]> slots = Rows(interfaceId, "FwSlot");
            List<string[]> pris = Rows(interfaceId, "CarrierPri") ?? new List<string[]>();
            fwInfos = null;
            priInfos = null;
            if (slots == null)
            {
                return QMI_ERR_NOT_SUPPORTED;
            }
            fwInfos = slots.Select(s => new Fw_Slot_Info { slot = uint.Parse(s[0]), status = s[1], lru = uint.Parse(s[2]), version = s[3], actived = s.Length > 4 && s[4] == "active" }).ToList();
            priInfos = pris.Select(p => new Carrier_Pri_Version { carrier_name = p[0], version = p[1], capri_version = p[2] }).ToList();
            return (uint)ResultStatus.SUCCESS;
        }

        public override uint GetCustomSettings(string interfaceId, string customization, out byte value)
        {
            uint status = Get(interfaceId, "CustomSetting." + customization, out string text);
            value = status == (uint)ResultStatus.SUCCESS ? byte.Parse(text) : (byte)0;
            return status;
        }

        public override uint SetCustomSettings(string interfaceId, string customization, byte value)
        {
            return Set(interfaceId, "CustomSetting." + customization, value.ToString());
        }

        public override uint GetCustFeatures(string interfaceId, string customization, out int value)
        {
            uint status = Get(interfaceId, "CustFeature." + customization, out string text);
            value = status == (uint)ResultStatus.SUCCESS ? int.Parse(text) : 0;
            return status;
        }

        public override uint SetCustFeatures(string interfaceId, string customization, byte value)
        {
            return Set(interfaceId, "CustFeature." + customization, value.ToString());
        }

        public override uint SetOperatingMode(string interfaceId, uint mode)
        {
            if (!Present(interfaceId) || mode != (uint)OperatingMode.QMI_DMS_OP_MODE_RESET)
            {
                return QMI_ERR_NOT_SUPPORTED;
            }
            SimulatedModule.Reset();
            return (uint)ResultStatus.SUCCESS;
        }

        public override uint GetAutoSIMList(string interfaceId, out List<Mcc_Mnc_Carrier> mccMncTable)
        {
            List<string[]> rows = Rows(interfaceId, "AutoSim");
            mccMncTable = rows?.Select(r => new Mcc_Mnc_Carrier { mcc = r[0], mnc = r[1], carrier = r[2] }).ToList();
            return rows == null ? QMI_ERR_NOT_SUPPORTED : (uint)ResultStatus.SUCCESS;
        }

        public override uint GetCarrierName(string interfaceId, ushort mcc, ushort mnc, out string carrierName)
        {
            carrierName = Rows(interfaceId, "CarrierName")?.Where(r => ushort.Parse(r[0]) == mcc && ushort.Parse(r[1]) == mnc).Select(r => r[2]).FirstOrDefault();
            return carrierName == null ? QMI_ERR_NOT_SUPPORTED : (uint)ResultStatus.SUCCESS;
        }

        public override uint BootHold(string interfaceId)
        {
            if (!Present(interfaceId))
            {
                return QMI_ERR_NOT_SUPPORTED;
            }
            SimulatedModule.BootHold();
            return (uint)ResultStatus.SUCCESS;
        }

        public override uint AddFlog(string interfaceId, string log)
        {
            return Present(interfaceId) ? (uint)ResultStatus.SUCCESS : QMI_ERR_NOT_SUPPORTED;
        }
    }
}
