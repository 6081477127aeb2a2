/*
 * Declares the device operations a concrete implementation must supply, each returning a uint
 * status and passing read values back through out parameters. Most calls name their target by an
 * interface id string, while Connect hands out an IntPtr handle through an out parameter and
 * Disconnect takes an IntPtr handle.
 */
using System.Collections.Generic;
using System;

namespace CommandQ
{
    using static Declaration;

    abstract class QMI
    {
        /// <summary>
        /// Only zero is named, so callers test a returned uint against (uint)ResultStatus.SUCCESS,
        /// and any other value is an unnamed failure code.
        /// </summary>
        public enum ResultStatus : uint
        {
            SUCCESS = 0,
        }

        /// <summary>
        /// SetOperatingMode takes a plain uint, so this value is passed cast, for example
        /// (uint)OperatingMode.QMI_DMS_OP_MODE_RESET, which is 4.
        /// </summary>
        public enum OperatingMode : uint
        {
            QMI_DMS_OP_MODE_RESET = 4,
        }

        /// <summary>
        /// The service count is passed alongside the array rather than taken from svcs.Length.
        /// </summary>
        public abstract uint Connect(string interfaceId, uint svcCount, uint[] svcs, out IntPtr handle);
        public abstract uint Disconnect(IntPtr handle);
        public abstract uint GetModelName(string interfaceId, out string model);
        public abstract uint GetFirmwarePref(string interfaceId, out string prefFwVer, out string prefCarrier, out string prefCaPriVer);
        public abstract uint SetFirmwarePref(string interfaceId, string fwVer, string carrier, string caPriVer);
        public abstract uint GetFirmwareCurr(string interfaceId, out string currFwVer, out string currCarrier, out string currCaPriVer);
        public abstract uint GetFirmwareVersion(string interfaceId, out string version);
        public abstract uint GetFSN(string interfaceId, out string fsn);
        public abstract uint GetQCNVersion(string interfaceId, out string qcn);
        public abstract uint GetSku(string interfaceId, out string sku);
        public abstract uint GetOEMPriVersion(string interfaceId, out string version);
        public abstract uint GetUSBComposition(string interfaceId, out string comp);
        public abstract uint SetUSBComposition(string interfaceId, string comp);
        /// <summary>
        /// Slot entries and carrier version entries come back as two separate lists.
        /// </summary>
        public abstract uint ListFirmware(string interfaceId, out List<Fw_Slot_Info> fwInfos, out List<Carrier_Pri_Version> priInfos);
        public abstract uint GetCustomSettings(string interfaceId, string customization, out byte value);
        public abstract uint SetCustomSettings(string interfaceId, string customization, byte value);
        /// <summary>
        /// The read value is an int, while SetCustFeatures accepts only a byte.
        /// </summary>
        public abstract uint GetCustFeatures(string interfaceId, string customization, out int value);
        public abstract uint SetCustFeatures(string interfaceId, string customization, byte value);
        public abstract uint GetPrefCarrierFw(string interfaceId, out string currFwVer, out string currCarrier, out string currCaPriVer);
        public abstract uint SetOperatingMode(string interfaceId, uint mode);
        public abstract uint GetAutoSIMList(string interfaceId, out List<Mcc_Mnc_Carrier> mccMncTable);
        public abstract uint GetCarrierName(string interfaceId, ushort mcc, ushort mnc, out string carrierName);
        public abstract uint BootHold(string interfaceId);
        public abstract uint ReadOemPriInfo(string interfaceId, out string value);
        public abstract uint AddFlog(string interfaceId, string log);
    }
}
