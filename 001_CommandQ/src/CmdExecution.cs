/*
 * Runs identification, configuration, readiness and flashing commands against a mobile broadband
 * modem through one dispatcher, executeCmd, which usually tries three transports in order: a QMI
 * call, an AT command sent through the MBIM device service, and the same AT command written to a
 * serial COM port. cmdType reports which transport answered: 0 for QMI, 1 for MBIM AT, 2 for
 * serial AT and 3 for fastboot. AT replies come back as lists of text lines, which are scanned for
 * fixed prefixes and for the marker lines the serial helper adds when opening, reading or closing
 * the port fails. The MBIM path runs one command at a time under a lock. DoATCommand and the
 * completion callbacks hand each request and its reply to each other through the queue atQ and the
 * single event autoReset. Composite commands call executeCmd recursively: the readiness bitmask,
 * turning auto-SIM off, the firmware mismatch check, the registry lookup of the preferred version
 * and the boothold-then-fastboot flash.
 */
using LogWriter;
using MbnApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Management;

namespace CommandQ
{
    /// <summary>
    /// Each instance keeps its own lock, queue and event, so MBIM AT commands are serialised per
    /// instance, not across instances.
    /// </summary>
    class CmdExecution
    {
        /// <summary>
        /// executeATCmd holds this lock for the whole request. Only one MBIM AT request is in
        /// flight at a time, which atQ and autoReset depend on: the query callback always looks at
        /// the head of the queue, and the event is not tied to any one request.
        /// </summary>
        private readonly object _thisLock = new object();
        /// <summary>
        /// DoATCommand enqueues the request after QueryCommand assigns its request ID.
        /// ProcessOnQueryCommandComplete fills in the response of the head entry when the IDs
        /// match. executeATCmd dequeues the entry after the worker task ends. Under the lock the
        /// queue normally holds at most one entry.
        /// </summary>
        Queue<ATCommand> atQ = new Queue<ATCommand>();
        /// <summary>
        /// One event is set by all three callbacks: open session, query and close session.
        /// DoATCommand waits on it after each of those steps in turn, so each Set releases
        /// whichever wait is pending at that moment. The event starts unsignalled.
        /// </summary>
        AutoResetEvent autoReset = new AutoResetEvent(false);
        /// <summary>
        /// The model, software version and FSN lookups all send the same "ati" query. They differ
        /// only in the line prefix that parseAtSingleOutput looks for in the reply. For example, a
        /// reply line "Model: X" gives "X" for the model.
        /// </summary>
        private const string AT_GET_MODEL_NAME = "ati";
        private const string AT_GET_MODEL_NAME_RESPONSE_START = "Model: ";

        /// <summary>
        /// The software version comes from the line in the ati reply that starts with "Revision: ".
        /// </summary>
        private const string AT_GET_SW_VER = "ati";
        private const string AT_GET_SW_VER_RESPONSE_START = "Revision: ";
        
        /// <summary>
        /// The FSN comes from the line in the same ati reply that starts with "FSN: ".
        /// </summary>
        private const string AT_GET_FSN = "ati";
        private const string AT_GET_FSN_RESPONSE_START = "FSN: ";

        /// <summary>
        /// CMD_GET_SKU sends this query between an at!entercnd command with "A710" and one with
        /// "A711", on the same transport. The value is taken from the line that starts with "!SKU:
        /// ".
        /// </summary>
        private const string AT_GET_SKU = "at!sku?";
        private const string AT_GET_SKU_RESPONSE_START = "!SKU: ";

        /// <summary>
        /// at!priid? has two uses. CMD_GET_OEM takes the text after its "Revision: " line. The two
        /// AT readiness checks count five expected line prefixes in its reply.
        /// </summary>
        private const string AT_GET_OEM = "at!priid?";
        private const string AT_GET_OEM_RESPONSE_START = "Revision: ";

        /// <summary>
        /// The returned int is a Declaration.ResultCode, except for the fastboot cases, which pass
        /// their helper's code through unchanged. output is always a new, non-null dictionary, and
        /// its keys depend on cmd. input must be the type each case casts it to. Cases that break
        /// out of the switch fall through to the final SUCCESS. When mbnInterface is null, the QMI
        /// and MBIM steps are skipped and only the serial port is tried. Callers in this class test
        /// the result against 0 to detect success.
        /// </summary>
        public int executeCmd(IMbnInterface mbnInterface, Declaration.Cmds cmd, object input, out int cmdType, out Dictionary<string, object> output)
        {
            int ret = 0;
            cmdType = -1;
            output = new Dictionary<string, object>();
            // Commands at or beyond the CMD_INVALID and COUNT bounds are rejected before any Util,
            // QMI or port work is done, and cmdType stays -1.
            if (cmd <= Declaration.Cmds.CMD_INVALID || cmd >= Declaration.Cmds.COUNT)
            {
                Declaration._logWriter.DebugLog("The command: " + cmd.ToString() + " is invalid.");
                return (int)Declaration.ResultCode.INVALID_COMMAND;
            }

            // A new Util and QMI object and a fresh modem port lookup are made on every call,
            // recursive calls included. A composite command such as CMD_ARE_READY therefore
            // repeats the port lookup for each sub-step. comPort is unsigned, so the later "<= 0"
            // tests match only 0, which every serial fallback treats as no port present.
            Util util = new Util();
            uint comPort = util.GetModemPort();
            QMI qmiObj = new CalranexQMI();
            switch (cmd)
            {
                // This only probes. It connects and disconnects at once, and releases the handle
                // on both the success and the failure branch so no connection stays open. It
                // dereferences mbnInterface without a null check; CMD_ARE_READY calls it only when
                // an interface exists. cmdType is set to 0 even when the connect fails.
                case Declaration.Cmds.CMD_QMI_IS_CONNECT:
                    cmdType = 0;
                    IntPtr qmiConn_2 = IntPtr.Zero;
                    if (qmiObj.Connect(mbnInterface.InterfaceID, 1, new uint[] { 254 }, out qmiConn_2) == 0)
                    {
                        if (qmiConn_2 != IntPtr.Zero)
                        {
                            qmiObj.Disconnect(qmiConn_2);
                            qmiConn_2 = IntPtr.Zero;
                        }
                        Declaration._logWriter.DebugLog("QMI connect successfully.");
                    }
                    else
                    {
                        if (qmiConn_2 != IntPtr.Zero)
                        {
                            qmiObj.Disconnect(qmiConn_2);
                            qmiConn_2 = IntPtr.Zero;
                        }
                        Declaration._logWriter.DebugLog("QMI connect failed.");

                        return (int)Declaration.ResultCode.APP_QMI_NOT_CONNECT;
                    }
                    break;
                // Ready means GetFirmwarePref returned SUCCESS with non-empty firmware, carrier
                // and carrier PRI strings. A SUCCESS status with any of the three empty is
                // reported as APP_QMI_NO_RESPONSE, the same code as a failed call.
                case Declaration.Cmds.CMD_QMI_IS_READY:
                    cmdType = 0;

                    string curr_fw, curr_carrier_name, curr_capri;
                    if (qmiObj.GetFirmwarePref(mbnInterface.InterfaceID, out curr_fw, out curr_carrier_name, out curr_capri) == (uint)QMI.ResultStatus.SUCCESS)
                    {
                        if (string.IsNullOrEmpty(curr_fw) || string.IsNullOrEmpty(curr_carrier_name) || string.IsNullOrEmpty(curr_capri))
                        {
                            Declaration._logWriter.DebugLog("GetFirmwarePref return no error but no value.");
                            return (int)Declaration.ResultCode.APP_QMI_NO_RESPONSE;
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("GetFirmwarePref return no error with values.");
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("GetFirmwarePref return error.");
                        return (int)Declaration.ResultCode.APP_QMI_NO_RESPONSE;
                    }
                    break;
                // The module counts as ready when at!priid? answers with no line containing
                // "ERROR" and exactly five lines that start with one of the five listed prefixes.
                // Example: PRI Part Number, Revision, Customer, Carrier PRI and OK lines give 5. A
                // reply without the Customer line gives 4, and a repeated Revision line gives 6;
                // both count as not ready. With a null interface executeATCmd returns an empty
                // list, which also means not ready. foundVarCnt is declared here and reused by the
                // serial case, because all switch sections share one scope.
                case Declaration.Cmds.CMD_MBIM_AT_IS_READY:
                    int foundVarCnt = 0;
                    List<string> oem_2 = executeATCmd(mbnInterface, AT_GET_OEM);
                    if (oem_2 == null || oem_2.Count == 0)
                    {
                        return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                    }
                    // The ERROR test runs per line inside the loop, so a later ERROR line still
                    // fails the check even after all five prefixes were counted.
                    foreach (var line in oem_2)
                    {
                        if (line.StartsWith("PRI Part Number:") || line.StartsWith("Revision:") || line.StartsWith("Customer:") || line.StartsWith("Carrier PRI:") || line.StartsWith("OK"))
                        {
                            foundVarCnt += 1;
                        }
                        if (line.Contains("ERROR"))
                        {
                            return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                        }
                    }
                    if (foundVarCnt != 5)
                    {
                        return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                    }
                    break;
                // The same five-line rule is applied to the serial reply. First, each of the
                // helper's marker lines is mapped to its own result code, so a port fault is not
                // reported as APP_AT_NOT_READY.
                case Declaration.Cmds.CMD_SERIAL_AT_IS_READY:
                    foundVarCnt = 0;
                    // With no port found, the check returns COM_NOT_EXIST before any port is
                    // opened.
                    if (comPort <= 0)
                    {
                        Declaration._logWriter.DebugLog("No com port detected.");
                        return (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    Declaration._logWriter.DebugLog(string.Format("Use com port: COM{0}", comPort));
                    List<string> oemByCom = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_OEM);
                    if (oemByCom == null || oemByCom.Count == 0)
                    {
                        return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                    }
                    // The markers are checked in the order open, read, close. After a failed open
                    // the helper still tries to close, so one reply can hold both an open and a
                    // close marker; the open failure is the one reported.
                    if (oemByCom.Any(s => s.Contains("Cannot open")))
                    {
                        Declaration._logWriter.ErrorLog(string.Format("Cannot open COM{0}.", comPort));
                        return (int)Declaration.ResultCode.COM_OPEN_FAIL;
                    }
                    if (oemByCom.Any(s => s.Contains("Received error")))
                    {
                        Declaration._logWriter.ErrorLog("Received data error via com port.");
                        return (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                    }
                    if (oemByCom.Any(s => s.Contains("Cannot close")))
                    {
                        Declaration._logWriter.ErrorLog(string.Format("Cannot close COM{0}.", comPort));
                        return (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                    }
                    // These lines have passed the marker checks, so only the modem's own text is
                    // counted here.
                    foreach (var line in oemByCom)
                    {
                        if (line.StartsWith("PRI Part Number:") || line.StartsWith("Revision:") || line.StartsWith("Customer:") || line.StartsWith("Carrier PRI:") || line.StartsWith("OK"))
                        {
                            foundVarCnt += 1;
                        }
                        if (line.Contains("ERROR"))
                        {
                            return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                        }
                    }
                    if (foundVarCnt != 5)
                    {
                        return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                    }
                    break;
                // Builds a bitmask from recursive checks. 0x01 means QMI connects. 0x02 means QMI
                // is ready, and is tested only after a connect. 0x04 means MBIM AT is ready. 0x08
                // means serial AT is ready. input must be a boxed bool; unboxing null or another
                // type throws, and no try catches it here.
                case Declaration.Cmds.CMD_ARE_READY:
                    byte ready_state = 0x00;
                    bool toCheckQmi = (bool)input;
                    if (mbnInterface != null)
                    {
                        // Example: QMI connects but the firmware preference query fails, MBIM AT
                        // answers, and serial gives nothing. That gives 0x01 | 0x04 = 0x05.
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_QMI_IS_CONNECT, null, out int readyType, out var output_1) == 0)
                        {
                            ready_state |= 0x01;
                            if (executeCmd(mbnInterface, Declaration.Cmds.CMD_QMI_IS_READY, null, out readyType, out var output_2) == 0)
                            {
                                ready_state |= 0x02;
                            }

                        }
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_MBIM_AT_IS_READY, null, out readyType, out var output_3) == 0)
                        {
                            ready_state |= 0x04;
                        }
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_SERIAL_AT_IS_READY, null, out readyType, out var output_4) == 0)
                        {
                            ready_state |= 0x08;
                        }
                        // When toCheckQmi is true, any state other than the Ready_State values
                        // NONE and BIT_0_SET counts as success. Ready_State is written to output
                        // on both outcomes.
                        if (toCheckQmi == true)
                        {
                            if (ready_state != (byte)Declaration.Ready_State.NONE && ready_state != (byte)Declaration.Ready_State.BIT_0_SET)
                            {
                                output["Ready_State"] = (byte)ready_state;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                            else
                            {
                                output["Ready_State"] = (byte)ready_state;
                                return (int)Declaration.ResultCode.FAIL;
                            }
                        }
                        else
                        {
                            // When toCheckQmi is false, both QMI bits are required. 0x05 & 0x03 =
                            // 0x01 fails with APP_QMI_NOT_CONNECT, while 0x07 & 0x03 = 0x03
                            // succeeds whatever the AT bits are.
                            if ((ready_state & 0x03) == 0x03)
                            {
                                output["Ready_State"] = (byte)ready_state;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                            else
                            {
                                output["Ready_State"] = (byte)ready_state;
                                return (int)Declaration.ResultCode.APP_QMI_NOT_CONNECT;
                            }
                        }
                        
                    }
                    else if (mbnInterface == null)
                    {
                        // Without an interface only the serial check runs. No Ready_State key is
                        // written, and the result is either SUCCESS or APP_AT_NOT_READY.
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_SERIAL_AT_IS_READY, null, out int serialType, out var output_) == 0)
                        {
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            return (int)Declaration.ResultCode.APP_AT_NOT_READY;
                        }
                    }
                    break;
                // Most getters below follow the same order: a QMI call, then the AT query over
                // MBIM, then the same AT query on the serial port, with cmdType set to 0, 1 or 2
                // to match. When every step fails, the returned code comes from the last step
                // tried: COM_NOT_EXIST when there is no port, otherwise the serial parse result.
                case Declaration.Cmds.CMD_GET_MODEL_NAME:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetModelName(mbnInterface.InterfaceID, out string carrierOut) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Model_Name"] = carrierOut;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            // A failed MBIM parse does not return. Control falls out to the serial
                            // attempt, which overwrites ret.
                            List<string> strRet_ssh = executeATCmd(mbnInterface, AT_GET_MODEL_NAME);
                            ret = parseAtSingleOutput(strRet_ssh, AT_GET_MODEL_NAME_RESPONSE_START, out string model);
                            if (ret == (int)Declaration.ResultCode.SUCCESS)
                            {
                                output["Model_Name"] = model;
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                    }
                    // This point is reached when the interface is null or when both interface
                    // paths failed.
                    if (comPort <= 0)
                    {                        
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;                       
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_MODEL_NAME);
                        ret = parseAtSingleOutput(strRetSerial, AT_GET_MODEL_NAME_RESPONSE_START, out string model);
                        if (ret == (int)Declaration.ResultCode.SUCCESS)
                        {
                            output["Model_Name"] = model;
                            cmdType = 2;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }
                    return ret;
                // Same three-step fallback as the model name. The AT value is the text after
                // "Revision: " in the ati reply, stored under Sw_Ver.
                case Declaration.Cmds.CMD_GET_SW_VER:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetFirmwareVersion(mbnInterface.InterfaceID, out string sw_ver) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Sw_Ver"] = sw_ver;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, AT_GET_SW_VER);
                            ret = parseAtSingleOutput(strRet_ssh, AT_GET_SW_VER_RESPONSE_START, out string ver);
                            if (ret == (int)Declaration.ResultCode.SUCCESS)
                            {
                                output["Sw_Ver"] = ver;
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                    }
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_SW_VER);
                        ret = parseAtSingleOutput(strRetSerial, AT_GET_SW_VER_RESPONSE_START, out string ver);
                        if (ret == (int)Declaration.ResultCode.SUCCESS)
                        {
                            output["Sw_Ver"] = ver;
                            cmdType = 2;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }
                    return ret;
                // Same three-step fallback. The AT value is the text after "FSN: " in the ati
                // reply, stored under Fsn.
                case Declaration.Cmds.CMD_GET_FSN:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetFSN(mbnInterface.InterfaceID, out string fsnQmi) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Fsn"] = fsnQmi;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, AT_GET_FSN);
                            ret = parseAtSingleOutput(strRet_ssh, AT_GET_FSN_RESPONSE_START, out string fsnVal);
                            if (ret == (int)Declaration.ResultCode.SUCCESS)
                            {
                                output["Fsn"] = fsnVal;
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                    }
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_FSN);
                        ret = parseAtSingleOutput(strRetSerial, AT_GET_FSN_RESPONSE_START, out string fsnVal);
                        if (ret == (int)Declaration.ResultCode.SUCCESS)
                        {
                            output["Fsn"] = fsnVal;
                            cmdType = 2;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }
                    return ret;
                // The QCN version has only a QMI path. A QMI failure returns
                // APP_NO_IMPLEMENTATION. A null interface breaks to the final SUCCESS with no Qcn
                // key in output.
                case Declaration.Cmds.CMD_GET_QCN:
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetQCNVersion(mbnInterface.InterfaceID, out string qcnVer) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Qcn"] = qcnVer;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            return (int)Declaration.ResultCode.APP_NO_IMPLEMENTATION;
                        }
                    }
                    break;
                // The SKU query is sent between at!entercnd with "A710" before it and "A711" after
                // it, on the same transport. The success branches return straight after parsing,
                // so the "A711" command is sent only when parsing fails.
                case Declaration.Cmds.CMD_GET_SKU:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetSku(mbnInterface.InterfaceID, out string sku) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Sku"] = sku;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            // The reply to this first command is not examined; only the reply to
                            // the SKU query is parsed.
                            executeATCmd(mbnInterface, "at!entercnd=\"A710\"");
                            List<string> strRet_ssh = executeATCmd(mbnInterface, AT_GET_SKU);
                            ret = parseAtSingleOutput(strRet_ssh, AT_GET_SKU_RESPONSE_START, out string skuVal);
                            if (ret == (int)Declaration.ResultCode.SUCCESS)
                            {
                                output["Sku"] = skuVal;
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                            executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                        }
                    }
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        // The serial path repeats the same bracket of commands, each on its own
                        // open-and-close of the port.
                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A710\"");
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_SKU);
                        ret = parseAtSingleOutput(strRetSerial, AT_GET_SKU_RESPONSE_START, out string skuVal);
                        if (ret == (int)Declaration.ResultCode.SUCCESS)
                        {
                            output["Sku"] = skuVal;
                            cmdType = 2;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                    }
                    return ret;
                // The OEM version is stored under Oem_Ver. The AT fallbacks take the text after
                // the "Revision: " line of the at!priid? reply.
                case Declaration.Cmds.CMD_GET_OEM:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.GetOEMPriVersion(mbnInterface.InterfaceID, out string oem) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Oem_Ver"] = oem;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, AT_GET_OEM);
                            ret = parseAtSingleOutput(strRet_ssh, AT_GET_OEM_RESPONSE_START, out string oemVal);
                            if (ret == (int)Declaration.ResultCode.SUCCESS)
                            {
                                output["Oem_Ver"] = oemVal;
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                    }
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), AT_GET_OEM);
                        ret = parseAtSingleOutput(strRetSerial, AT_GET_OEM_RESPONSE_START, out string oemVal);
                        if (ret == (int)Declaration.ResultCode.SUCCESS)
                        {
                            output["Oem_Ver"] = oemVal;
                            cmdType = 2;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }

                    return ret;
                // Writes Current_Carrier and Current_Carrier_Is_Nam, which start as empty and
                // false. First stage: if the auto-SIM-matched registry flag is set and a SIM is
                // present, the home provider's MCC/MNC is looked up in a table built from the
                // module's auto-SIM list plus a CSV file. Second stage: a fallback copies the
                // carrier reported by CMD_GET_CURR_MODULE_INFO.
                case Declaration.Cmds.CMD_GET_CURR_CARRIER:

                    ret = (int)Declaration.ResultCode.SUCCESS;
                    // Both flags stay false if the registry read throws, which decides whether the
                    // second stage runs.
                    bool bAutoSimMatched = false;
                    bool bAutoFwUpdated = false;

                    output["Current_Carrier"] = string.Empty;
                    output["Current_Carrier_Is_Nam"] = false;


                    #region Try to check whether AUTO_SIM_MATCHED is set and equal to "yes" value
                    List<Declaration.Mcc_Mnc_Carrier> amcList = null;
                    // The whole first stage sits inside one try. An exception is logged and leaves
                    // the outputs at their defaults, so the second stage runs. Examples are a
                    // registry value that cannot be unboxed to bool, or a provider ID shorter than
                    // three characters. If the first cast throws, the second flag is never read.
                    try
                    {
                        bAutoSimMatched = (bool)util.ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_AUTO_SIM_MATCHED, null);
                        bAutoFwUpdated = (bool)util.ReadRegistryKey(Declaration.RegKey.REGISTRY_KEY_AUTO_FW_UPDATED, null);

                        if (bAutoSimMatched == true)
                        {
                            // The provider lookup is skipped when there is no interface or no SIM.
                            // The outputs stay empty and false, and the second stage then supplies
                            // the carrier.
                            if (mbnInterface != null && mbnInterface.GetReadyState() != MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED)
                            {
                                string providerID = mbnInterface.GetHomeProvider().providerID;
                                Declaration._logWriter.DebugLog("Current provider id: " + providerID);
                                if (string.IsNullOrEmpty(providerID))
                                {
                                    output["Current_Carrier"] = string.Empty;
                                }
                                else
                                {
                                    // The provider ID is split into a three-character MCC and the
                                    // remaining MNC. For example, "310410" gives "310" and "410",
                                    // and "23415" gives "234" and "15". Both parts must parse as
                                    // ushort or INVALID_PARAM is returned at once. The parsed
                                    // numbers only check the format; the later matching compares
                                    // the strings, so leading zeros matter.
                                    string currMcc = providerID.Substring(0, 3);
                                    string currMnc = providerID.Substring(3);
                                    Declaration._logWriter.DebugLog(string.Format("currMcc: {0}, currMnc: {1}", currMcc, currMnc));
                                    if (!ushort.TryParse(currMcc, out ushort MCC))
                                    {
                                        Declaration._logWriter.DebugLog("Cannot parser MCC out.");
                                        return (int)Declaration.ResultCode.INVALID_PARAM;
                                    }
                                    if (!ushort.TryParse(currMnc, out ushort MNC))
                                    {
                                        Declaration._logWriter.DebugLog("Cannot parser MNC out.");
                                        return (int)Declaration.ResultCode.INVALID_PARAM;
                                    }

                                    List<string> strRet_ssh = null;
                                    // The auto-SIM list comes from QMI first. If that fails, up to
                                    // two AT attempts follow: attempt 1 over MBIM, attempt 2 over
                                    // serial. Only a null or empty reply moves on to the next
                                    // attempt. ERROR or marker lines end the command at once with
                                    // their own code.
                                    if (qmiObj.GetAutoSIMList(mbnInterface.InterfaceID, out amcList) == (uint)QMI.ResultStatus.SUCCESS)
                                    {
                                        cmdType = 0;
                                        ret = (int)Declaration.ResultCode.SUCCESS;
                                    }
                                    else
                                    {
                                        for (int i = 1; i <= 2; i++)
                                        {
                                            // The list is cleared or created at the start of each
                                            // attempt, which drops anything the failed QMI call
                                            // left in it.
                                            if (amcList != null)
                                            {
                                                amcList.Clear();
                                            }
                                            else
                                            {
                                                amcList = new List<Declaration.Mcc_Mnc_Carrier>();
                                            }
                                            // Holds the carrier name for the PLMN lines that
                                            // follow a configuration line. It is reset for each
                                            // attempt and stays empty for PLMN lines that come
                                            // before any configuration line.
                                            string carrierWeCanNotSee = string.Empty;
                                            if (i == 1)
                                            {
                                                executeATCmd(mbnInterface, "at!entercnd=\"A710\"");
                                                strRet_ssh = executeATCmd(mbnInterface, "at!imsim?");

                                            }
                                            else if (i == 2 && comPort > 0)
                                            {
                                                // Attempt 2 is reached only after the MBIM reply was
                                                // empty.
                                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A710\"");
                                                strRet_ssh = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!imsim?");

                                            }
                                            else if (i == 2 && comPort <= 0)
                                            {
                                                // With no COM port, the command ends here with
                                                // COM_NOT_EXIST instead of going on to the matching
                                                // stage.
                                                return (int)Declaration.ResultCode.COM_NOT_EXIST;

                                            }
                                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                                            {
                                                // The ERROR test uses Contains, so the marker word
                                                // anywhere in a line fails the attempt, not only a
                                                // line that is exactly ERROR.
                                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                                {
                                                    return (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                                }
                                                else if (strRet_ssh.Any(s => s.Contains("Cannot open")))
                                                {
                                                    return (int)Declaration.ResultCode.COM_OPEN_FAIL;
                                                }
                                                else if (strRet_ssh.Any(s => s.Contains("Received error")))
                                                {
                                                    return (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                                                }
                                                else if (strRet_ssh.Any(s => s.Contains("Cannot close")))
                                                {
                                                    return (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                                                }

                                                // A configuration line sets the carrier for the
                                                // lines below it. For example, "configuration:
                                                // ABC_REL" gives "ABC", the second token up to its
                                                // first underscore.
                                                foreach (var strTmp in strRet_ssh)
                                                {
                                                    if (strTmp.StartsWith("configuration:"))
                                                    {
                                                        //configuration: TELSTRA_REL
                                                        carrierWeCanNotSee = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1].Split('_')[0];
                                                    }
                                                    else if (strTmp.StartsWith("  PLMN"))
                                                    {
                                                        // PLMN lines begin with two spaces, and their second
                                                        // token is "mcc:mnc". For example, "  PLMN 123:45"
                                                        // adds mcc "123" and mnc "45" tagged with the
                                                        // carrier from the latest configuration line. A
                                                        // token without a colon throws, and the catch below
                                                        // ends the stage.
                                                        string[] mccmnc = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1].Split(':');
                                                        Declaration.Mcc_Mnc_Carrier mcc_mnc = new Declaration.Mcc_Mnc_Carrier();
                                                        mcc_mnc.mcc = mccmnc[0];
                                                        mcc_mnc.mnc = mccmnc[1];
                                                        mcc_mnc.carrier = carrierWeCanNotSee;
                                                        amcList.Add(mcc_mnc);
                                                    }
                                                }

                                                // After a reply without errors, the closing
                                                // at!entercnd is sent on the same transport and
                                                // cmdType is recorded. A reply with no PLMN lines
                                                // still counts as success, with an empty list.
                                                if (i == 1)
                                                {
                                                    executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                                    cmdType = 1;
                                                }
                                                else if (i == 2)
                                                {
                                                    executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                                                    cmdType = 2;
                                                }

                                                ret = (int)Declaration.ResultCode.SUCCESS;
                                                break;
                                            }
                                            else
                                            {
                                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                                            }
                                        }
                                    }


                                    // The CSV table path is built relative to the application base
                                    // directory: one folder up, then under lib. A missing or empty
                                    // table is only logged, and matching goes on with the module's
                                    // list alone.
                                    List<Declaration.Mcc_Mnc_Carrier> amcDataGridViewList = util.LoadMccMncTable(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "lib", "SwiServiceLite", "mcc_mnc_list.csv"));
                                    if (amcDataGridViewList == null || amcDataGridViewList.Count == 0)
                                    {
                                        Declaration._logWriter.DebugLog("No mcc/mnc table from file.");
                                    }
                                    // amcList is non-null here: the QMI success branch supplied
                                    // it, or the AT loop created it. The combined list is what all
                                    // the matching below uses.
                                    List<Declaration.Mcc_Mnc_Carrier> amcList_Op = amcList.SafeUnion(amcDataGridViewList).ToList();
                                    if (amcList_Op != null && amcList_Op.Count > 0)
                                    {
                                        foreach (var mcc_mnc in amcList_Op)
                                        {
                                            Declaration._logWriter.DebugLog(mcc_mnc.mcc + ":" + mcc_mnc.mnc + ":" + mcc_mnc.carrier);
                                        }

                                        // The first entry whose MCC and MNC strings both equal the
                                        // current ones wins. Every non-matching entry before it
                                        // writes "GENERIC", so when nothing matches,
                                        // Current_Carrier ends as "GENERIC". Example: current
                                        // 310/410 with entries [311/480 A, 310/410 B] writes
                                        // "GENERIC" and then "B".
                                        foreach (var mcc_mnc in amcList_Op)
                                        {
                                            if ((mcc_mnc.mcc.CompareTo(currMcc) == 0) && (mcc_mnc.mnc.CompareTo(currMnc) == 0))
                                            {
                                                output["Current_Carrier"] = mcc_mnc.carrier;
                                                break;
                                            }
                                            else
                                            {
                                                output["Current_Carrier"] = "GENERIC";
                                            }
                                        }
                                        // Only entries whose carrier equals the literal on this
                                        // line are checked. One with the same MCC and a wildcard
                                        // MNC of the matching length sets the flag: "**" matches a
                                        // two-digit MNC and "***" a three-digit one. For example,
                                        // MNC "410" matches "***" but not "**".
                                        foreach (var mcc_mnc in amcList_Op.Where(c => c.carrier == "PTCRB").Select(v => v))
                                        {
                                            if (mcc_mnc.mcc.CompareTo(currMcc) == 0)
                                            {
                                                if ((mcc_mnc.mnc.CompareTo("**") == 0 && currMnc.Length == 2) || (mcc_mnc.mnc.CompareTo("***") == 0 && currMnc.Length == 3))
                                                {
                                                    output["Current_Carrier_Is_Nam"] = true;
                                                    break;
                                                }


                                            }
                                            // Each non-matching entry resets the flag to false,
                                            // and a match breaks out, so the final value is true
                                            // only if some entry matched.
                                            output["Current_Carrier_Is_Nam"] = false;
                                        }
                                    }
                                    else
                                    {
                                        Declaration._logWriter.DebugLog("It is impossible to determine the current carrier without MCC/MNC table.");
                                        output["Current_Carrier"] = string.Empty;
                                        output["Current_Carrier_Is_Nam"] = false;
                                    }

                                }
                            }
                            else
                            {
                                output["Current_Carrier"] = string.Empty;
                                output["Current_Carrier_Is_Nam"] = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Declaration._logWriter.ExceptionLog(ex.Message);
                        Declaration._logWriter.ExceptionLog(ex.StackTrace);
                    }
                    #endregion

                    #region If auto-sim matched is disabled and auto-fw-updated is set, or no carrier is known, try to get module current information

                    // && binds tighter than ||. The fallback runs when auto-SIM matching is off
                    // and auto-FW-updated is on, or when no carrier was found. No carrier is found
                    // when the first stage threw, found no SIM, or had an empty provider. A
                    // "GENERIC" result is non-empty, so it does not trigger the fallback by
                    // itself.
                    if (bAutoSimMatched == false && bAutoFwUpdated == true || (string.IsNullOrEmpty(output["Current_Carrier"].ToString())))
                    {
                        // This is a recursive call. Its Carrier_In_Module value replaces the
                        // carrier and the flag is forced to false. On success ret keeps its
                        // first-stage value; on failure it becomes FAIL.
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_CURR_MODULE_INFO, null, out int currInfoType, out Dictionary<string, object> currInfoInModule) == 0)
                        {
                            output["Current_Carrier"] = currInfoInModule["Carrier_In_Module"];
                            output["Current_Carrier_Is_Nam"] = false;
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("Cannot get current carrier in module.");
                            ret = (int)Declaration.ResultCode.FAIL;
                        }
                    }
                    #endregion
                    return ret;
                // Writes Fw_Ver, Carrier_In_Module and CaPri_Ver_In_Module using QMI
                // GetFirmwareCurr, then at!impref? over MBIM, then over serial. Each AT parse
                // returns as soon as the "current config name:" line is seen. Firmware and carrier
                // lines that come after that line are therefore never stored.
                case Declaration.Cmds.CMD_GET_CURR_MODULE_INFO:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        string fw_ver_qmi = string.Empty;
                        string carrier_qmi = string.Empty;
                        string capri_ver_qmi = string.Empty;
                        if (qmiObj.GetFirmwareCurr(mbnInterface.InterfaceID, out fw_ver_qmi, out carrier_qmi, out capri_ver_qmi) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Fw_Ver"] = fw_ver_qmi;
                            output["Carrier_In_Module"] = carrier_qmi;
                            output["CaPri_Ver_In_Module"] = capri_ver_qmi;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            // Only a non-empty reply is parsed. If it lacks the config name line,
                            // control falls out to the serial attempt without an error code being
                            // set.
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!impref?");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    foreach (var strTmp in strRet_ssh)
                                    {
                                        if (strTmp.StartsWith("current fw version:"))
                                        {
                                            // Values start at character 25. "current fw version:"
                                            // is 19 characters plus 6 spaces, and "current carrier
                                            // name:" is 21 plus 4. The modem must pad its reply
                                            // this way, or the stored value loses characters or
                                            // keeps leading spaces.
                                            output["Fw_Ver"] = strTmp.Substring("current fw version:      ".Length);
                                        }
                                        else if (strTmp.StartsWith("current carrier name:"))
                                        {
                                            output["Carrier_In_Module"] = strTmp.Substring("current carrier name:    ".Length);
                                        }
                                        else if (strTmp.StartsWith("current config name:"))
                                        {
                                            // The config name is the fourth whitespace token,
                                            // split on '_', with the second and third parts
                                            // joined. Example: "current config name:
                                            // NAME_001.002_003" gives the tokens current, config,
                                            // name: and NAME_001.002_003, and the result is
                                            // "001.002_003". A name with fewer than two
                                            // underscores throws out of executeCmd.
                                            string[] tmp = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].Split('_');
                                            output["CaPri_Ver_In_Module"] = tmp[1] + "_" + tmp[2];
                                            cmdType = 1;
                                            return 0;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    // Also reached when the MBIM reply held no config name line. If the serial
                    // reply lacks it too, ret is returned as the earlier branches left it.
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRet_serial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!impref?");
                        if (strRet_serial != null && strRet_serial.Count > 0)
                        {
                            if (strRet_serial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                // Same column-25 parsing and early return as the MBIM loop above,
                                // with cmdType 2.
                                foreach (var strTmp in strRet_serial)
                                {
                                    if (strTmp.StartsWith("current fw version:"))
                                    {
                                        output["Fw_Ver"] = strTmp.Substring("current fw version:      ".Length);
                                    }
                                    else if (strTmp.StartsWith("current carrier name:"))
                                    {
                                        output["Carrier_In_Module"] = strTmp.Substring("current carrier name:    ".Length);
                                    }
                                    else if (strTmp.StartsWith("current config name:"))
                                    {
                                        string[] tmp = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].Split('_');
                                        output["CaPri_Ver_In_Module"] = tmp[1] + "_" + tmp[2];
                                        cmdType = 2;
                                        return 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // Mirrors the current-module lookup, but uses GetFirmwarePref and the "preferred
                // ..." lines of the same at!impref? reply. It fills the same three output keys, so
                // CMD_GET_FW_IS_MISMATCHED can compare the two dictionaries key by key.
                case Declaration.Cmds.CMD_GET_PREF_MODULE_INFO:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        string fw_ver_qmi;
                        string carrier_qmi;
                        string capri_ver_qmi;
                        if (qmiObj.GetFirmwarePref(mbnInterface.InterfaceID, out fw_ver_qmi, out carrier_qmi, out capri_ver_qmi) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Fw_Ver"] = fw_ver_qmi;
                            output["Carrier_In_Module"] = carrier_qmi;
                            output["CaPri_Ver_In_Module"] = capri_ver_qmi;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!impref?");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    foreach (var strTmp in strRet_ssh)
                                    {
                                        if (strTmp.StartsWith("preferred fw version:"))
                                        {
                                            // These lines also have values starting at character
                                            // 25. "preferred fw version:" is 21 characters plus 4
                                            // spaces, and "preferred carrier name:" is 23 plus 2.
                                            output["Fw_Ver"] = strTmp.Substring("preferred fw version:    ".Length);
                                        }
                                        else if (strTmp.StartsWith("preferred carrier name:"))
                                        {
                                            output["Carrier_In_Module"] = strTmp.Substring("preferred carrier name:  ".Length);
                                        }
                                        else if (strTmp.StartsWith("preferred config name:"))
                                        {
                                            string[] tmp = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].Split('_');
                                            output["CaPri_Ver_In_Module"] = tmp[1] + "_" + tmp[2];
                                            cmdType = 1;
                                            return 0;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRet_serial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!impref?");
                        if (strRet_serial != null && strRet_serial.Count > 0)
                        {
                            if (strRet_serial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                foreach (var strTmp in strRet_serial)
                                {
                                    if (strTmp.StartsWith("preferred fw version:"))
                                    {
                                        output["Fw_Ver"] = strTmp.Substring("preferred fw version:    ".Length);
                                    }
                                    else if (strTmp.StartsWith("preferred carrier name:"))
                                    {
                                        output["Carrier_In_Module"] = strTmp.Substring("preferred carrier name:  ".Length);
                                    }
                                    else if (strTmp.StartsWith("preferred config name:"))
                                    {
                                        string[] tmp = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].Split('_');
                                        output["CaPri_Ver_In_Module"] = tmp[1] + "_" + tmp[2];
                                        cmdType = 2;
                                        return 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // input must be a Dictionary<string,string> holding Fw_Ver, Carrier_In_Module and
                // CaPri_Ver_In_Module. The as cast gives null for any other type, and a missing
                // key throws KeyNotFoundException. QMI is used only when all three values are
                // non-empty. The AT paths send only the carrier, as at!impref=<carrier>.
                case Declaration.Cmds.CMD_SET_PREF_MODULE_INFO:
                    ret = 0;
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    Dictionary<string, string> pref_info_setting = input as Dictionary<string, string>;

                    if (mbnInterface != null)
                    {
                        // If any value is empty, the QMI call is skipped and the AT path below is
                        // used. A failed QMI call also falls through to that path.
                        if (string.IsNullOrEmpty(pref_info_setting["Fw_Ver"]) || string.IsNullOrEmpty(pref_info_setting["Carrier_In_Module"]) || string.IsNullOrEmpty(pref_info_setting["CaPri_Ver_In_Module"]))
                        {
                            Declaration._logWriter.DebugLog("Cannot set pref module info because some of parameters are null. Try to use AT command.");
                        }
                        else
                        {
                            if (qmiObj.SetFirmwarePref(mbnInterface.InterfaceID, pref_info_setting["Fw_Ver"], pref_info_setting["Carrier_In_Module"], pref_info_setting["CaPri_Ver_In_Module"]) == (uint)QMI.ResultStatus.SUCCESS)
                            {
                                cmdType = 0;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        // The AT fallback needs only the carrier, so an empty carrier ends the
                        // command with INVALID_PARAM before any AT command is sent.
                        if (string.IsNullOrEmpty(pref_info_setting["Carrier_In_Module"]))
                        {
                            Declaration._logWriter.DebugLog("No parameter to set at!impref.");
                            return (int)Declaration.ResultCode.INVALID_PARAM;
                        }
                        List<string> strRet_ssh = executeATCmd(mbnInterface, string.Format("at!impref={0}", pref_info_setting["Carrier_In_Module"]));
                        // Success needs only a non-empty reply without "ERROR"; the reply text is
                        // not examined further. An ERROR reply sets APP_RETURN_FAIL and falls
                        // through to the serial attempt.
                        if (strRet_ssh != null && strRet_ssh.Count > 0)
                        {
                            if (strRet_ssh.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else
                            {
                                cmdType = 1;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }

                    // With a null interface this is the only path, and the carrier is sent without
                    // the emptiness check above.
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), string.Format("at!impref={0}", pref_info_setting["Carrier_In_Module"]));
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                cmdType = 2;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;                
                // Reads the preferred module info. If the preferred carrier is exactly "AUTO-SIM",
                // it writes the current firmware, carrier and carrier PRI back as the preferred
                // ones, replacing AUTO-SIM with what the module runs now. Success breaks to the
                // final SUCCESS with cmdType left at -1. Any other preferred carrier returns
                // AUTO_SIM_ALREADY_DISABLED.
                case Declaration.Cmds.CMD_SET_AUTO_SIM_OFF:
                    if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_PREF_MODULE_INFO, null, out int dummy_type, out Dictionary<string, object> curr_pref_module_info) == 0)
                    {
                        if (curr_pref_module_info["Carrier_In_Module"].ToString().CompareTo("AUTO-SIM") == 0)
                        {
                            if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_CURR_MODULE_INFO, null, out dummy_type, out Dictionary<string, object> curr_curr_module_info) == 0)
                            {
                                // The sub-call stores values as object, while
                                // CMD_SET_PREF_MODULE_INFO casts its input to
                                // Dictionary<string,string>. Each value is therefore converted to
                                // string here, and null stays null.
                                Dictionary<string, string> curr_module_setting = curr_curr_module_info.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString());
                                if (executeCmd(mbnInterface, Declaration.Cmds.CMD_SET_PREF_MODULE_INFO, curr_module_setting, out dummy_type, out Dictionary<string, object> dummy_o) != 0)
                                {
                                    Declaration._logWriter.DebugLog("Cannot disable auto sim in module.");
                                    return (int)Declaration.ResultCode.FAIL;
                                }
                            }
                            else
                            {
                                Declaration._logWriter.DebugLog("Cannot get current module info.");
                                return (int)Declaration.ResultCode.FAIL;
                            }
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("Auto-SIM is already disabled, no need to disable it again.");
                            return (int)Declaration.ResultCode.AUTO_SIM_ALREADY_DISABLED;
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get pref module info.");
                        return (int)Declaration.ResultCode.FAIL;
                    }
                    break;
                // Mismatched is true only when the preferred carrier is not AUTO-SIM and either
                // the firmware version or the carrier differs between the current and preferred
                // info. With AUTO-SIM preferred it is always false. Both lookups must succeed, or
                // FAIL is returned. Example: current and preferred firmware both "X1", carriers
                // "A" and "B", gives true.
                case Declaration.Cmds.CMD_GET_FW_IS_MISMATCHED:
                    if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_PREF_MODULE_INFO, null, out int dummy_type_ms, out Dictionary<string, object> curr_pref_module_info_ms) == 0)
                    {
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_CURR_MODULE_INFO, null, out dummy_type_ms, out Dictionary<string, object> curr_curr_module_info_ms) == 0)
                        {
                            if (curr_pref_module_info_ms["Carrier_In_Module"].ToString().CompareTo("AUTO-SIM") != 0)
                            {
                                if (curr_curr_module_info_ms["Fw_Ver"].ToString().CompareTo(curr_pref_module_info_ms["Fw_Ver"]) != 0 ||
                                                         curr_curr_module_info_ms["Carrier_In_Module"].ToString().CompareTo(curr_pref_module_info_ms["Carrier_In_Module"]) != 0)
                                {
                                    output["Mismatched"] = true;
                                    // break leaves the whole switch and ends with the final
                                    // SUCCESS, so the false assignment below is skipped.
                                    break;
                                }
                            }
                            output["Mismatched"] = false;
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("Cannot get current module info.");
                            return (int)Declaration.ResultCode.FAIL;
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get pref module info.");
                        return (int)Declaration.ResultCode.FAIL;
                    }
                    break;                
                // Gps_Antenna is stored as an int. QMI reads the "GPSSEL" feature. The AT
                // fallbacks read at!custom? and take the first line containing GPSSEL. An
                // error-free reply with no such line is reported as success with the value 0.
                case Declaration.Cmds.CMD_GET_GPS_ANTENNA:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        int qmi_poladrity = -1;
                        if (qmiObj.GetCustFeatures(mbnInterface.InterfaceID, "GPSSEL", out qmi_poladrity) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Gps_Antenna"] = qmi_poladrity;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            // An ERROR reply or a hex value that will not parse sets a code and
                            // falls through to the serial attempt. The serial result then replaces
                            // that code.
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!custom?");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    string gps_ant_ssh = strRet_ssh.Find(s => s.Contains("GPSSEL"));
                                    if (!string.IsNullOrEmpty(gps_ant_ssh))
                                    {
                                        // The value after GPSSEL is read as hexadecimal and stored
                                        // as an int on every path.
                                        if (int.TryParse(gps_ant_ssh.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1], NumberStyles.HexNumber, null, out int gpsAntenna))
                                        {
                                            // Example: a line "GPSSEL 0A" splits into GPSSEL and
                                            // 0A, and 10 is stored. A line with nothing after
                                            // GPSSEL throws on the index before TryParse runs.
                                            output["Gps_Antenna"] = gpsAntenna;
                                            cmdType = 1;
                                            return (int)Declaration.ResultCode.SUCCESS;
                                        }
                                        else
                                        {
                                            Declaration._logWriter.DebugLog("Cannot parser GPSSEL value.");
                                            ret = (int)Declaration.ResultCode.PARSE_VALUE_FAIL;
                                        }
                                    }
                                    else
                                    {
                                        // No GPSSEL line at all is reported as 0, not as a parse
                                        // failure.
                                        output["Gps_Antenna"] = 0;
                                        cmdType = 1;
                                        return (int)Declaration.ResultCode.SUCCESS;
                                    }

                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!custom?");
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                string gps_ant_com = strRetSerial.Find(s => s.Contains("GPSSEL"));
                                if (!string.IsNullOrEmpty(gps_ant_com))
                                {
                                    if (int.TryParse(gps_ant_com.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1], NumberStyles.HexNumber, null, out int gpsAntenna))
                                    {
                                        output["Gps_Antenna"] = gpsAntenna;
                                        cmdType = 2;
                                        return (int)Declaration.ResultCode.SUCCESS;
                                    }
                                    else
                                    {
                                        Declaration._logWriter.DebugLog("Cannot parser GPSSEL value.");
                                        ret = (int)Declaration.ResultCode.PARSE_VALUE_FAIL;
                                    }
                                }
                                else
                                {
                                    output["Gps_Antenna"] = 0;
                                    cmdType = 2;
                                    return (int)Declaration.ResultCode.SUCCESS;
                                }
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // input must be a boxed byte; unboxing a boxed int throws InvalidCastException.
                // The value is formatted in decimal into at!custom="GPSSEL",<op>; for example, op
                // 1 sends at!custom="GPSSEL",1. Both AT paths are bracketed by at!entercnd "A710"
                // and "A711".
                case Declaration.Cmds.CMD_SET_GPS_ANTENNA:
                    ret = 0;
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    byte op = (byte)input;

                    if (mbnInterface != null)
                    {
                        if (qmiObj.SetCustFeatures(mbnInterface.InterfaceID, "GPSSEL", op) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            // On the MBIM path the closing "A711" command is sent on success, on
                            // an ERROR reply and on an empty reply alike.
                            executeATCmd(mbnInterface, "at!entercnd=\"A710\"");
                            List<string> strRet_ssh = executeATCmd(mbnInterface, string.Format("at!custom=\"GPSSEL\",{0}", op));
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                    executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                }
                                else
                                {
                                    cmdType = 1;
                                    executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                    return (int)Declaration.ResultCode.SUCCESS;
                                }
                            }
                            else
                            {
                                executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A710\"");
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), string.Format("at!custom=\"GPSSEL\",{0}", op));
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                // On the serial path the closing command follows an ERROR reply,
                                // success or an empty reply. On the three port-marker branches it
                                // is not sent.
                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                cmdType = 2;
                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // There is no QMI path; only AT is used, bracketed by at!entercnd "A710" and
                // "A711". Usbcomp holds the 8 characters after "Interface bitmask: " (19
                // characters). For example, "Interface bitmask: 0000ABCD" gives "0000ABCD", and a
                // shorter line throws. An error-free reply without that line falls through to the
                // serial attempt.
                case Declaration.Cmds.CMD_GET_USBCOMP:
                    ret = 0;
                    if (mbnInterface != null)
                    {

                        executeATCmd(mbnInterface, "at!entercnd=\"A710\"");
                        List<string> strRet_ssh = executeATCmd(mbnInterface, "at!usbcomp?");
                        if (strRet_ssh != null && strRet_ssh.Count > 0)
                        {
                            if (strRet_ssh.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                            }
                            else
                            {
                                foreach (var strTmp in strRet_ssh)
                                {
                                    if (strTmp.StartsWith("Interface bitmask:"))
                                    {
                                        // The closing command is sent before returning, so the
                                        // "A711" command follows a successful read too.
                                        output["Usbcomp"] = strTmp.Substring("Interface bitmask: ".Length, 8);
                                        cmdType = 1;
                                        executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                        return (int)Declaration.ResultCode.SUCCESS;
                                    }
                                }
                            }
                        }
                        else
                        {
                            executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A710\"");
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!usbcomp?");
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                foreach (var strTmp in strRetSerial)
                                {
                                    if (strTmp.StartsWith("Interface bitmask:"))
                                    {
                                        output["Usbcomp"] = strTmp.Substring("Interface bitmask: ".Length, 8);
                                        cmdType = 2;
                                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                                        return (int)Declaration.ResultCode.SUCCESS;
                                    }
                                }
                            }
                        }
                        else
                        {
                            executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // The input string is appended after the fixed "1,1," arguments of at!usbcomp=.
                // The as cast gives null for a non-string input, which string.Format renders as
                // empty text.
                case Declaration.Cmds.CMD_SET_USBCOMP:
                    ret = 0;
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    string setting_str = input as string;

                    if (mbnInterface != null)
                    {
                        executeATCmd(mbnInterface, "at!entercnd=\"A710\"");
                        List<string> strRet_ssh = executeATCmd(mbnInterface, string.Format("at!usbcomp=1,1,{0}", setting_str));
                        if (strRet_ssh != null && strRet_ssh.Count > 0)
                        {
                            if (strRet_ssh.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                            }
                            else
                            {
                                cmdType = 1;
                                executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            executeATCmd(mbnInterface, "at!entercnd=\"A711\"");
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A710\"");
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), string.Format("at!usbcomp=1,1,{0}", setting_str));
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                cmdType = 2;
                                executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!entercnd=\"A711\"");
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // Fw_Infos and CaPri_Infos hold slot and carrier-PRI lists. QMI ListFirmware is
                // tried first. Otherwise the at!image? reply is parsed from its FW, Active FW and
                // PRI lines. This case has no try, so a malformed line makes a Parse or index call
                // throw out of executeCmd.
                case Declaration.Cmds.CMD_LIST_FIRMWARE:
                    List<Declaration.Fw_Slot_Info> ws_ssh = null;
                    List<Declaration.Carrier_Pri_Version> capris_ssh = null;
                    // One variable is reused for every FW line. All of its fields are reassigned
                    // before each Add, so no value carries over from the previous slot.
                    Declaration.Fw_Slot_Info fw_info = new Declaration.Fw_Slot_Info();

                    ret = 0;
                    if (mbnInterface != null)
                    {

                        if (qmiObj.ListFirmware(mbnInterface.InterfaceID, out ws_ssh, out capris_ssh) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["Fw_Infos"] = ws_ssh;
                            output["CaPri_Infos"] = capris_ssh;
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!image?");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    ws_ssh = new List<Declaration.Fw_Slot_Info>();
                                    capris_ssh = new List<Declaration.Carrier_Pri_Version>();

                                    foreach (var strTmp in strRet_ssh)
                                    {
                                        if (strTmp.StartsWith("FW"))
                                        {
                                            // Token layout of an FW line: [1] slot number, [2]
                                            // status, [3] lru. For a GOOD slot, [7] is a version
                                            // string and the part before its first '_' is kept;
                                            // for example, "01.02.03_ABC" gives "01.02.03". Other
                                            // statuses get an empty version. Every slot starts
                                            // with actived false.
                                            string[] wSlots = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                            fw_info.slot = uint.Parse(wSlots[1]);
                                            fw_info.status = wSlots[2];
                                            fw_info.lru = uint.Parse(wSlots[3]);
                                            if (fw_info.status.CompareTo("GOOD") == 0)
                                            {
                                                string tmp = wSlots[7];
                                                string[] fwVer = tmp.Split('_');
                                                fw_info.version = fwVer[0];
                                            }
                                            else
                                            {
                                                fw_info.version = string.Empty;
                                            }
                                            fw_info.actived = false;
                                            ws_ssh.Add(fw_info);
                                        }
                                        else if (strTmp.StartsWith("Active FW"))
                                        {
                                            // This line is split on single spaces without dropping
                                            // empty entries, so index 6 depends on the exact
                                            // spacing. The slot number must match an FW line seen
                                            // earlier, or FindIndex gives -1 and the indexer
                                            // throws. The entry is read, flagged and written back
                                            // at the same index, so slot order is kept.
                                            string[] actFwSlot = strTmp.Split(' ');
                                            uint u32ActFWSlot = uint.Parse(actFwSlot[6]);
                                            int indexOfw = ws_ssh.FindIndex(x => x.slot == u32ActFWSlot);
                                            Declaration.Fw_Slot_Info fwIfoTmp = ws_ssh[indexOfw];
                                            ws_ssh.RemoveAt(indexOfw);
                                            fwIfoTmp.actived = true;
                                            ws_ssh.Insert(indexOfw, fwIfoTmp);
                                        }
                                        else if (strTmp.StartsWith("PRI"))
                                        {
                                            // Token layout of a PRI line: [6] is the carrier PRI
                                            // version. [7] split on '_' gives the version at [0]
                                            // and the carrier name at [1]. caPriInfoTmp is
                                            // declared without new, which C# allows only for a
                                            // struct whose fields are all assigned before use, as
                                            // they are here.
                                            string[] wCaPris = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                            string[] fwVer = wCaPris[7].Split('_');
                                            Declaration.Carrier_Pri_Version caPriInfoTmp;
                                            caPriInfoTmp.carrier_name = fwVer[1];
                                            caPriInfoTmp.version = fwVer[0];
                                            caPriInfoTmp.capri_version = wCaPris[6];

                                            capris_ssh.Add(caPriInfoTmp);
                                        }
                                    }
                                    output["Fw_Infos"] = ws_ssh;
                                    output["CaPri_Infos"] = capris_ssh;
                                    cmdType = 1;
                                    return (int)Declaration.ResultCode.SUCCESS;

                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    // Reached when the interface is null, when the MBIM reply held ERROR, or when
                    // it was empty.
                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRet_serial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!image?");
                        if (strRet_serial != null && strRet_serial.Count > 0)
                        {
                            if (strRet_serial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                // The serial reply is parsed with the same token layout as the
                                // MBIM one above.
                                ws_ssh = new List<Declaration.Fw_Slot_Info>();
                                capris_ssh = new List<Declaration.Carrier_Pri_Version>();
                                foreach (var strTmp in strRet_serial)
                                {
                                    if (strTmp.StartsWith("FW"))
                                    {
                                        string[] wSlots = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                        fw_info.slot = uint.Parse(wSlots[1]);
                                        fw_info.status = wSlots[2];
                                        fw_info.lru = uint.Parse(wSlots[3]);
                                        if (fw_info.status.CompareTo("GOOD") == 0)
                                        {
                                            string tmp = wSlots[7];
                                            string[] fwVer = tmp.Split('_');
                                            fw_info.version = fwVer[0];
                                        }
                                        else
                                        {
                                            fw_info.version = string.Empty;
                                        }
                                        fw_info.actived = false;
                                        ws_ssh.Add(fw_info);
                                    }
                                    else if (strTmp.StartsWith("Active FW"))
                                    {
                                        string[] actFwSlot = strTmp.Split(' ');
                                        uint u32ActFWSlot = uint.Parse(actFwSlot[6]);
                                        int indexOfw = ws_ssh.FindIndex(x => x.slot == u32ActFWSlot);
                                        Declaration.Fw_Slot_Info fwIfoTmp = ws_ssh[indexOfw];
                                        ws_ssh.RemoveAt(indexOfw);
                                        fwIfoTmp.actived = true;
                                        ws_ssh.Insert(indexOfw, fwIfoTmp);
                                    }
                                    else if (strTmp.StartsWith("PRI"))
                                    {
                                        string[] wCaPris = strTmp.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                        string[] fwVer = wCaPris[7].Split('_');
                                        Declaration.Carrier_Pri_Version caPriInfoTmp;
                                        caPriInfoTmp.carrier_name = fwVer[1];
                                        caPriInfoTmp.version = fwVer[0];
                                        caPriInfoTmp.capri_version = wCaPris[6];

                                        capris_ssh.Add(caPriInfoTmp);
                                    }
                                }
                                output["Fw_Infos"] = ws_ssh;
                                output["CaPri_Infos"] = capris_ssh;
                                cmdType = 2;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // Returns MODEM_VALUE_VALID or MODEM_VALUE_INVALID instead of SUCCESS, with the
                // raw value in OemPriInfo. With QMI, a null, empty, "0" or "1" value is invalid.
                // With AT, at!getoempriinfo=1 is sent, and the first reply line starting with 0 to
                // 3 is trimmed and tested the same way.
                case Declaration.Cmds.CMD_GETOEMPRIINFO:
                    ret = 0;
                    string getoeminfo_ssh = string.Empty;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.ReadOemPriInfo(mbnInterface.InterfaceID, out getoeminfo_ssh) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            output["OemPriInfo"] = getoeminfo_ssh;
                            cmdType = 0;
                            // Example: a QMI value of "2" is valid and "1" is invalid; either way
                            // output holds the value.
                            if (string.IsNullOrEmpty(getoeminfo_ssh) || getoeminfo_ssh.CompareTo("0") == 0 || getoeminfo_ssh.CompareTo("1") == 0)
                            {
                                return (int)Declaration.ResultCode.MODEM_VALUE_INVALID;
                            }
                            return (int)Declaration.ResultCode.MODEM_VALUE_VALID;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!getoempriinfo=1");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    // The reply must contain a line starting with a digit from 0
                                    // to 3. Otherwise Find returns null, Trim throws, and the
                                    // exception leaves executeCmd.
                                    getoeminfo_ssh = strRet_ssh.Find(s => s.StartsWith("0") || s.StartsWith("1") || s.StartsWith("2") || s.StartsWith("3"));
                                    getoeminfo_ssh = getoeminfo_ssh.Trim(new char[] { ' ', '\n' });
                                    output["OemPriInfo"] = getoeminfo_ssh;
                                    cmdType = 1;
                                    if (getoeminfo_ssh.CompareTo("0") == 0 || getoeminfo_ssh.CompareTo("1") == 0)
                                    {
                                        return (int)Declaration.ResultCode.MODEM_VALUE_INVALID;
                                    }
                                    return (int)Declaration.ResultCode.MODEM_VALUE_VALID;

                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }
                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRetSerial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!getoempriinfo=1");
                        if (strRetSerial != null && strRetSerial.Count > 0)
                        {
                            if (strRetSerial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRetSerial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                getoeminfo_ssh = strRetSerial.Find(s => s.StartsWith("0") || s.StartsWith("1") || s.StartsWith("2") || s.StartsWith("3"));
                                getoeminfo_ssh = getoeminfo_ssh.Trim(new char[] { ' ', '\n' });
                                output["OemPriInfo"] = getoeminfo_ssh;
                                cmdType = 2;
                                if (getoeminfo_ssh.CompareTo("0") == 0 || getoeminfo_ssh.CompareTo("1") == 0)
                                {
                                    return (int)Declaration.ResultCode.MODEM_VALUE_INVALID;
                                }
                                return (int)Declaration.ResultCode.MODEM_VALUE_VALID;
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // QMI requests the reset operating mode. Otherwise at!reset is sent over MBIM,
                // then over serial. Success means the QMI call returned SUCCESS or an error-free
                // reply came back; no check is made afterwards that the module actually restarted.
                case Declaration.Cmds.CMD_RESET:

                    if (mbnInterface != null)
                    {
                        if (qmiObj.SetOperatingMode(mbnInterface.InterfaceID, (uint)QMI.OperatingMode.QMI_DMS_OP_MODE_RESET) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!reset");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    cmdType = 1;
                                    return (int)Declaration.ResultCode.SUCCESS;
                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRet_serial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!reset");
                        if (strRet_serial != null && strRet_serial.Count > 0)
                        {
                            if (strRet_serial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                cmdType = 2;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }
                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // Same QMI-then-AT pattern as the reset. CMD_DO_FLASH runs this first and requires
                // 0 before polling fastboot.
                case Declaration.Cmds.CMD_BOOTHOLD:
                    ret = 0;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.BootHold(mbnInterface.InterfaceID) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                        else
                        {
                            List<string> strRet_ssh = executeATCmd(mbnInterface, "at!boothold");
                            if (strRet_ssh != null && strRet_ssh.Count > 0)
                            {
                                if (strRet_ssh.Any(s => s.Contains("ERROR")))
                                {
                                    ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                                }
                                else
                                {
                                    cmdType = 1;
                                    return (int)Declaration.ResultCode.SUCCESS;
                                }
                            }
                            else
                            {
                                ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                            }
                        }

                    }

                    if (comPort <= 0)
                    {
                        ret = (int)Declaration.ResultCode.COM_NOT_EXIST;
                    }
                    else
                    {
                        List<string> strRet_serial = executeAtCmdByComPort(string.Format("COM{0}", comPort), "at!boothold");
                        if (strRet_serial != null && strRet_serial.Count > 0)
                        {
                            if (strRet_serial.Any(s => s.Contains("ERROR")))
                            {
                                ret = (int)Declaration.ResultCode.APP_RETURN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot open")))
                            {
                                ret = (int)Declaration.ResultCode.COM_OPEN_FAIL;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Received error")))
                            {
                                ret = (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                            }
                            else if (strRet_serial.Any(s => s.Contains("Cannot close")))
                            {
                                ret = (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                            }
                            else
                            {
                                cmdType = 2;
                                return (int)Declaration.ResultCode.SUCCESS;
                            }

                        }
                        else
                        {
                            ret = (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
                        }
                    }
                    return ret;
                // input is unboxed to Get_Registry_Key_Input. Read_Registry_Key maps each key to
                // its value. Any null value returns FAIL, and the partly built map is not written
                // to output. The preferred-version key is read per carrier: the carrier given in
                // input if it is non-empty, otherwise the current carrier from
                // CMD_GET_CURR_CARRIER.
                case Declaration.Cmds.CMD_READ_REGISTRY_KEY:
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }

                    Dictionary<Declaration.RegKey, object> registryKeyList = new Dictionary<Declaration.RegKey, object>();
                    Declaration.Get_Registry_Key_Input queryRegistryKeys = (Declaration.Get_Registry_Key_Input)input;
                    Declaration.RegKey key = queryRegistryKeys.key;
                    string curr_carrier_str = queryRegistryKeys.carrier;

                    // REGISTRY_KEY_ALL reads every other member of the RegKey enum in declaration
                    // order and stops at the first one that is missing.
                    if (key == Declaration.RegKey.REGISTRY_KEY_ALL)
                    {
                        foreach (Declaration.RegKey regkeyEnum in Enum.GetValues(typeof(Declaration.RegKey)))
                        {
                            if (regkeyEnum != Declaration.RegKey.REGISTRY_KEY_ALL)
                            {
                                if (regkeyEnum == Declaration.RegKey.REGISTRY_KEY_PREFERRED_VER)
                                {
                                    if (string.IsNullOrEmpty(curr_carrier_str))
                                    {
                                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_CURR_CARRIER, null, out int carrier_type, out Dictionary<string, object> curr_carrier) == 0)
                                        {
                                            // The carrier may be empty or "GENERIC"; it is passed
                                            // to ReadRegistryKey as it is.
                                            string getCurrCarrier = curr_carrier["Current_Carrier"] as string;
                                            object regkeyVal_tmp_1 = util.ReadRegistryKey(regkeyEnum, getCurrCarrier);
                                            if (regkeyVal_tmp_1 != null)
                                            {
                                                registryKeyList[regkeyEnum] = regkeyVal_tmp_1;
                                                continue;
                                            }
                                            else
                                            {
                                                return (int)Declaration.ResultCode.FAIL;
                                            }
                                        }
                                        else
                                        {
                                            Declaration._logWriter.ErrorLog("Unable to get preferred version registry key because get current carrier fail.");
                                            return (int)Declaration.ResultCode.FAIL;
                                        }
                                    }
                                    else
                                    {
                                        object regkeyVal_tmp_2 = util.ReadRegistryKey(regkeyEnum, curr_carrier_str);
                                        if (regkeyVal_tmp_2 != null)
                                        {
                                            registryKeyList[regkeyEnum] = regkeyVal_tmp_2;
                                            continue;
                                        }
                                        else
                                        {
                                            return (int)Declaration.ResultCode.FAIL;
                                        }
                                    }
                                }
                                else
                                {
                                    object regkeyVal = util.ReadRegistryKey(regkeyEnum, null);
                                    if (regkeyVal != null)
                                    {
                                        registryKeyList[regkeyEnum] = regkeyVal;
                                    }
                                    else
                                    {
                                        return (int)Declaration.ResultCode.FAIL;
                                    }

                                }
                            }

                        }
                        output["Read_Registry_Key"] = registryKeyList;
                    }
                    else
                    {
                        // A single key is read the same way as one step of the loop above. Only
                        // the preferred-version key needs a carrier.
                        if (key == Declaration.RegKey.REGISTRY_KEY_PREFERRED_VER)
                        {
                            if (string.IsNullOrEmpty(curr_carrier_str))
                            {
                                if (executeCmd(mbnInterface, Declaration.Cmds.CMD_GET_CURR_CARRIER, null, out int carrier_type, out Dictionary<string, object> curr_carrier) == 0)
                                {
                                    string getCurrCarrier = curr_carrier["Current_Carrier"] as string;
                                    object regkeyVal_tmp = util.ReadRegistryKey(key, getCurrCarrier);
                                    if (regkeyVal_tmp != null)
                                    {
                                        registryKeyList[key] = regkeyVal_tmp;
                                    }
                                    else
                                    {
                                        return (int)Declaration.ResultCode.FAIL;
                                    }
                                    output["Read_Registry_Key"] = registryKeyList;
                                }
                                else
                                {
                                    Declaration._logWriter.ErrorLog("Unable to get preferred version registry key because get current carrier fail.");
                                    return (int)Declaration.ResultCode.FAIL;
                                }

                            }
                            else
                            {
                                object regkeyVal_2 = util.ReadRegistryKey(key, curr_carrier_str);
                                if (regkeyVal_2 != null)
                                {
                                    registryKeyList[key] = regkeyVal_2;
                                }
                                else
                                {
                                    return (int)Declaration.ResultCode.FAIL;
                                }
                                output["Read_Registry_Key"] = registryKeyList;
                            }
                        }
                        else
                        {

                            object regkeyVal_3 = util.ReadRegistryKey(key, null);
                            if (regkeyVal_3 != null)
                            {
                                registryKeyList[key] = regkeyVal_3;
                            }
                            else
                            {
                                return (int)Declaration.ResultCode.FAIL;
                            }
                            output["Read_Registry_Key"] = registryKeyList;
                        }
                    }
                    break;
                // Listing the image files is left to Util.ListAllImageFiles. The case always ends
                // with the final SUCCESS, even when the list is empty.
                case Declaration.Cmds.CMD_LIST_ALL_IMAGE_FILES:
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    string folderPath = input as string;
                    List<Declaration.Image_Info> listImageFiles = util.ListAllImageFiles(folderPath);
                    output["ListImageFiles"] = listImageFiles;
                    break;
                // Picking the OEM file is left to Util. The file name and the MatchedFound result
                // both go to output, and the case always ends with SUCCESS. A non-matching input
                // type throws on the unboxing cast.
                case Declaration.Cmds.CMD_GET_PROPER_OEM_FILE:
                    if (input == null)
                    {
                        Declaration._logWriter.ErrorLog("No parameters input.");
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    Declaration.Get_Proper_Oem_input queryOemCriteria = (Declaration.Get_Proper_Oem_input)input;

                    string oemFile;
                    Declaration.MatchedFound oemMatchFound;
                    oemFile = util.GetProperOEMFile(queryOemCriteria, out oemMatchFound);
                    output["Proper_Oem_File"] = oemFile;
                    output["Match_Found"] = oemMatchFound;
                    break;
                // Same pattern as the OEM file, for carrier and firmware files. The result is a
                // list of paths plus MatchedFound.
                case Declaration.Cmds.CMD_GET_PROPER_CA_FW_FILES:
                    if (input == null)
                    {
                        Declaration._logWriter.ErrorLog("No parameters input.");
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    Declaration.Get_Proper_CaFw_Input queryCaFwCriteria = (Declaration.Get_Proper_CaFw_Input)input;

                    List<string> listCaFwFile;
                    Declaration.MatchedFound cafwMatchFound;
                    listCaFwFile = util.GetProperCa_FwFiles(queryCaFwCriteria, out cafwMatchFound);
                    output["Proper_CaFw_File"] = listCaFwFile;
                    output["Match_Found"] = cafwMatchFound;
                    break;
                // input must be a List<string> of image paths. Each path is parsed on its own, and
                // paths for which ParseImageFiles returns null are dropped, so the output list can
                // be shorter than the input.
                case Declaration.Cmds.CMD_PARSE_IMAGES:
                    if (input == null)
                    {
                        Declaration._logWriter.ErrorLog("No parameters input.");
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    List<string> pathFiles_ssh = input as List<string>;
                    List<Declaration.Image_Info> listImgInfoP = new List<Declaration.Image_Info>();
                    foreach (var pathFile in pathFiles_ssh)
                    {
                        Declaration.Image_Info? imgInfo = util.ParseImageFiles(pathFile);
                        if (imgInfo != null)
                        {
                            Declaration.Image_Info imgInfoNotNull = (Declaration.Image_Info)imgInfo;
                            listImgInfoP.Add(imgInfoNotNull);
                        }
                    }
                    output["ParseImageFiles"] = listImgInfoP;
                    break;
                // Returns check_fastboot_ready's code unchanged, not a ResultCode. Only a 0 result
                // stores Fastboot_Ready_Info with the device serial number and fastboot version.
                // CMD_DO_FLASH treats codes from -40 to -30 as "retry".
                case Declaration.Cmds.CMD_FASTBOOT_IS_READY:
                    cmdType = 3;
                    Fastboot fastboot_cgaeq = new Fastboot();
                    Declaration.Fastboot_Ready_Info fastbootInfo;
                    fastbootInfo = new Declaration.Fastboot_Ready_Info();
                    int boot_ready = fastboot_cgaeq.check_fastboot_ready(out fastbootInfo.deviceSN, out fastbootInfo.fastbootVer);
                    if (boot_ready == 0)
                    {
                        output["Fastboot_Is_Ready"] = fastbootInfo;
                    }
                    return boot_ready;

                // input must be a FastbootFlashInput. Its getFastbootSN delegate is called if it
                // is set; otherwise the serial number is null. limitCapriFlash is applied before
                // flashing. The flash helper's code is returned unchanged, and Fastboot_Flash is
                // written only when it is 0.
                case Declaration.Cmds.CMD_FASTBOOT_FLASH:
                    cmdType = 3;
                    if (input == null || !(input is FastbootFlashInput))
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    FastbootFlashInput fbFlashInput = (FastbootFlashInput)input;
                    string fsn = fbFlashInput.getFastbootSN?.Invoke();
                    Fastboot fastboot_skghd = new Fastboot();
                    fastboot_skghd.setLimitCapriFlash(fbFlashInput.limitCapriFlash);
                    bool fwIsflashed;
                    int fbflash = fastboot_skghd.flash(fsn, fbFlashInput.firmwareFileList, out fwIsflashed);
                    if (fbflash == 0)
                    {
                        output["Fastboot_Flash"] = fwIsflashed;
                    }
                    return fbflash;

                // This combo puts the module into boothold, polls fastboot readiness, then flashes
                // the listed firmware files using the serial number reported by the ready step. On
                // failure, Combo_Command names the step that failed and FAIL is returned.
                case Declaration.Cmds.CMD_DO_FLASH:
                    if (input == null || !(input is List<string>))
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }

                    //combo command, do flash command directly
                    string fastbootSn = string.Empty;
                    int bootholdCount = 0;
                    // Timing: up to 25 readiness checks with a 2-second pause after each retryable
                    // failure except the last. That makes 24 pauses, so at least 48 s of waiting
                    // before giving up, plus the time each check takes.
                    int maxRetry = 25;
                    if (executeCmd(mbnInterface, Declaration.Cmds.CMD_BOOTHOLD, null, out int dummy_type_ssh, out Dictionary<string, object> dummay_out_carrier) == 0)
                    {

                        while (bootholdCount < maxRetry)
                        {
                            int result_bootholdCount = executeCmd(mbnInterface, Declaration.Cmds.CMD_FASTBOOT_IS_READY, null, out dummy_type_ssh, out dummay_out_carrier);
                            // Only codes from -40 to -30 count as "not ready yet" and are retried.
                            // Any other failure ends the combo at this step.
                            if (result_bootholdCount <= -30 && result_bootholdCount >= -40)
                            {
                                bootholdCount += 1;
                                Declaration._logWriter.DebugLog(string.Format("Task \"{0}\" failed on attempt {1}.",
                                   Declaration.Cmds.CMD_FASTBOOT_IS_READY.ToString(), bootholdCount));
                                if (bootholdCount >= maxRetry)
                                {
                                    output["Combo_Command"] = Declaration.Cmds.CMD_FASTBOOT_IS_READY;
                                    return (int)Declaration.ResultCode.FAIL;
                                }
                                // The pause blocks the calling thread, since executeCmd is
                                // synchronous.
                                Task.Delay(2000).Wait();
                            }
                            else if (result_bootholdCount != 0)
                            {
                                output["Combo_Command"] = Declaration.Cmds.CMD_FASTBOOT_IS_READY;
                                return (int)Declaration.ResultCode.FAIL;
                            }
                            else
                            {
                                // The recursive call writes this key only when it returned 0,
                                // which is the only branch that reaches here.
                                Declaration.Fastboot_Ready_Info fastbootInfoRet = (Declaration.Fastboot_Ready_Info)dummay_out_carrier["Fastboot_Is_Ready"];
                                fastbootSn = fastbootInfoRet.deviceSN;
                                break;
                            }
                        }

                        // The flash input is rebuilt here, and the closure passes the serial
                        // number captured from the ready step to CMD_FASTBOOT_FLASH.
                        FastbootFlashInput fffi = new FastbootFlashInput();
                        fffi.getFastbootSN = () => fastbootSn;
                        List<string> firmwareFileList = input as List<string>;
                        fffi.firmwareFileList = firmwareFileList;
                        // On success cmdType becomes 3 and the flash flag is copied across. The
                        // switch then breaks to the final SUCCESS.
                        if (executeCmd(mbnInterface, Declaration.Cmds.CMD_FASTBOOT_FLASH, fffi, out dummy_type_ssh, out dummay_out_carrier) == 0)
                        {
                            cmdType = 3;
                            output["Fastboot_Flash"] = dummay_out_carrier["Fastboot_Flash"];
                        }
                        else
                        {
                            Declaration._logWriter.ErrorLog("Fastboot flash fail.");
                            output["Combo_Command"] = Declaration.Cmds.CMD_FASTBOOT_FLASH;
                            return (int)Declaration.ResultCode.FAIL;
                        }
                    }
                    else
                    {
                        Declaration._logWriter.ErrorLog("Boothold fail.");
                        output["Combo_Command"] = Declaration.Cmds.CMD_BOOTHOLD;
                        return (int)Declaration.ResultCode.FAIL;
                    }
                    break;
                // This command has a QMI path only. When the interface is null or the QMI call
                // fails, ret is returned still at 0, with cmdType -1 and an empty output.
                case Declaration.Cmds.CMD_ADD_FLOG:

                    ret = 0;
                    if (input == null)
                    {
                        return (int)Declaration.ResultCode.INVALID_PARAM;
                    }
                    string str_2_hange = input as string;
                    if (mbnInterface != null)
                    {
                        if (qmiObj.AddFlog(mbnInterface.InterfaceID, str_2_hange) == (uint)QMI.ResultStatus.SUCCESS)
                        {
                            cmdType = 0;
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }
                    return ret;
                // Commands that pass the range check but have no case end here with SUCCESS and an
                // empty output.
                default:
                    break;
            }

            return (int)Declaration.ResultCode.SUCCESS;
        }

        /// <summary>
        /// A null interface or an empty command returns an empty list without touching the device.
        /// Otherwise DoATCommand runs on a pool thread and this call blocks until it finishes,
        /// which can take up to its three timed waits (5 s, 10 s, 5 s). The caller gets the
        /// response lines, or an empty list when the device reported failure or nothing was queued.
        /// </summary>
        private List<string> executeATCmd(IMbnInterface mbnInterface, string Cmd, bool writelog = true)
        {
            lock (_thisLock)
            {
                if (mbnInterface == null)
                {
                    Declaration._logWriter.DebugLog("mbnInterface is null. Cannot execute AT command: " + Cmd + ".");
                    return new List<string>();
                }
                if (string.IsNullOrEmpty(Cmd))
                {
                    Declaration._logWriter.DebugLog("AT command is empty.");
                    return new List<string>();
                }
                try
                {

                    ATCommand rsp = null;
                    // DoATCommand catches its own exceptions, so Wait returns normally even when
                    // the send failed.
                    Task.Run(() => DoATCommand(mbnInterface, Cmd)).Wait();
                    // If DoATCommand failed before enqueueing, Dequeue throws on the empty queue.
                    // The catch below then returns an empty list.
                    rsp = atQ.Dequeue();
                    // A null response means the callback saw a non-zero status, or no matching
                    // completion arrived before Dequeue.
                    if (rsp.response == null)
                    {
                        return new List<string>();
                    }
                    else
                    {
                        return rsp.response;
                    }

                }
                catch (Exception ex)
                {
                    Declaration._logWriter.ExceptionLog(Cmd + " in executeATCmd exception: " + ex.Message);
                    return new List<string>();
                }
            }

        }

        /// <summary>
        /// Opens the MBIM device service named by the settings' DeviceServiceID and hooks an event
        /// sink to the three completion callbacks. It opens a command session if none is open and
        /// sends the command as a zero-padded ASCII buffer with the settings' QueryCommandID. It
        /// then queues the request, waits for the reply and closes the session. The sink is
        /// disposed at the end and in the catch.
        /// </summary>
        private void DoATCommand(IMbnInterface mbnInterface, object data)
        {
            DeviceServicesEventsSink deviceServiceEventSink = null;
            try
            {

                // A new manager and context are created per command, and nothing from them is kept
                // between calls.
                MbnDeviceServicesManager deviceServicesManager = new MbnDeviceServicesManager();
                IMbnDeviceServicesContext deviceServicesContext = deviceServicesManager.GetDeviceServicesContext(mbnInterface.InterfaceID);
                IMbnDeviceService deviceService = null;

                deviceService = deviceServicesContext.GetDeviceService(Declaration._settings.Mbim.DeviceServiceID);

                OnOpenCommandSessionCompleteHandler openCommandSessionCompleteHandler = new OnOpenCommandSessionCompleteHandler(ProcessOnOpenCommandSessionComplete);
                OnCloseCommandSessionCompleteHandler closeCommandSessionCompleteHandler = new OnCloseCommandSessionCompleteHandler(ProcessOnCloseCommandSessionComplete);
                OnQueryCommandCompleteHandler queryCommandCompleteHandler = new OnQueryCommandCompleteHandler(ProcessOnQueryCommandComplete);
                // The sink must be connected before OpenCommandSession and QueryCommand are
                // called, so that their completions reach the callbacks that set autoReset.
                deviceServiceEventSink = new DeviceServicesEventsSink(openCommandSessionCompleteHandler,
                                                                                                      closeCommandSessionCompleteHandler,
                                                                                                      queryCommandCompleteHandler,
                                                                                                      GetMbnDeviceServicesEventsConnectionPoint());
                uint reqId;
                // If a session is already open, there is nothing to wait for. Otherwise the open
                // wait's result is ignored, and after 5 s the command is sent anyway.
                if (deviceService.IsCommandSessionOpen != 1)
                {
                    deviceService.OpenCommandSession(out reqId);
                    Declaration._logWriter.DebugLog(string.Format("OpenCommandSession: {0}", reqId));
                    autoReset.WaitOne(5000);
                }


                // Since we may not know the maximum command size without first opening a session
                // re-read it before queueing this command.
                uint maxCommandSize = deviceServicesContext.MaxCommandSize;

                string input = data as string;

                // Example: with MaxCommandSize 64 and "ati", the buffer holds the three ASCII
                // bytes followed by 61 zeros. A command longer than MaxCommandSize makes
                // Array.Copy throw, and the catch below logs it.
                byte[] atBytes = new byte[maxCommandSize];
                Array.Clear(atBytes, 0, (int)maxCommandSize);

                // Encoding.ASCII turns characters outside ASCII into '?', so the command must be
                // plain ASCII to reach the modem unchanged.
                byte[] rawAtBytes = Encoding.ASCII.GetBytes(input);
                Array.Copy(rawAtBytes, atBytes, rawAtBytes.Length);

                ATCommand atCmd = new ATCommand();
                atCmd.cmd = input;
                // The out parameter writes the request ID into atCmd before it is queued. The
                // callback compares completions against that ID.
                deviceService.QueryCommand((uint)Declaration._settings.Mbim.QueryCommandID, atBytes, out atCmd.reqId);
                atQ.Enqueue(atCmd);

                Declaration._logWriter.DebugLog(string.Format("Send AT command: {0}, Request ID: {1}", input, atCmd.reqId));

                // The session is closed only when the reply arrives within 10 s. The second wait
                // then waits for the close completion.
                if (autoReset.WaitOne(10000))
                {
                    deviceService.CloseCommandSession(out reqId);
                    Declaration._logWriter.DebugLog(string.Format("CloseCommandSession: {0}", reqId));
                    autoReset.WaitOne(5000);
                }
                

                if (deviceServiceEventSink != null)
                {
                    deviceServiceEventSink.Dispose();
                    deviceServiceEventSink = null;
                }
                
            }
            catch (Exception ex)
            {
                // Both the message and the stack trace are logged under the command text so
                // failures can be matched to the command that caused them.
                Declaration._logWriter.ExceptionLog((data as string) + " in DoATCommand exception: " + ex.Message);
                Declaration._logWriter.ExceptionLog((data as string) + " in DoATCommand exception: " + ex.StackTrace);
                deviceServiceEventSink?.Dispose();
            }
        }

        /// <summary>
        /// Opens the port, writes the command followed by CRLF, and waits up to 5 s for an OK or
        /// ERROR line. It then closes the port and returns a copy of the lines. The caller blocks
        /// on Result. Failures never throw to the caller; instead, "Cannot open &lt;port&gt;",
        /// "Received error" or "Cannot close &lt;port&gt;" lines are added, and callers test for
        /// those.
        /// </summary>
        private List<string> executeAtCmdByComPort(string comPort, string Command)
        {
            List<string> retStr = new List<string>();
            // A new event and a new port are made per call, so concurrent calls share no port
            // object.
            AutoResetEvent waitHandle = new AutoResetEvent(false);
            SerialPort serialPort = new SerialPort();

            return Task.Run(() =>
            {
                try
                {

                    serialPort.PortName = comPort;
                    // The line settings are fixed: 115200 baud, 8 data bits, no parity, one stop
                    // bit and no handshake, with RTS asserted.
                    serialPort.BaudRate = 115200;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.DataBits = 8;
                    serialPort.Handshake = Handshake.None;
                    serialPort.RtsEnable = true;

                    // Runs on a SerialPort thread, so retStr is only written under its lock, and the
                    // caller gets a copy. The OK/ERROR check below ends the wait as soon as a
                    // terminator line is seen.
                    serialPort.DataReceived += (sender, e) =>
                    {
                        Declaration._logWriter.DebugLog("SerialPort.DataReceived:");

                        try
                        {
                            SerialPort sp_ssh = (SerialPort)sender;

                            // ReadLine uses the port's default newline, so each line is split at
                            // '\n' and then has a trailing '\r' and spaces removed. ReadLine waits
                            // for a whole line, so a line that arrives split across events is read
                            // in full.
                            while (sp_ssh.BytesToRead > 0)
                            {
                                string indata_ssh = sp_ssh.ReadLine();
                                lock (retStr) retStr.Add(indata_ssh.TrimEnd('\r', ' '));
                                Declaration._logWriter.DebugLog("DataReceived: " + indata_ssh.TrimEnd('\r', ' '));
                            }

                            // Only whole lines equal to OK or ERROR, ignoring case, end the wait.
                            // The same word inside a longer line does not.
                            if (retStr.Exists(X => X.Equals(@"OK", StringComparison.OrdinalIgnoreCase)) ||
                                   retStr.Exists(X => X.Equals(@"ERROR", StringComparison.OrdinalIgnoreCase)))
                            {
                                waitHandle.Set();

                            }
                        }
                        catch (Exception ex)
                        {
                            // A read failure adds the "Received error" marker and releases the
                            // wait at once instead of letting it time out.
                            Declaration._logWriter.ExceptionLog(ex.Message ?? "");
                            lock (retStr) retStr.Add("Received error");
                            waitHandle.Set();
                        }


                    };
                    // Open, buffer discards, write and wait share one try. A failure in any of
                    // them adds the "Cannot open" marker, not only a failure to open.
                    serialPort.Open();
                    // Data already buffered before the write is discarded, so it is not read as
                    // part of this reply.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    serialPort.Write(Command + "\r\n");

                    // A timeout is only logged. The lines received so far, possibly none, are
                    // returned, and callers treat an empty list as no response.
                    if (!waitHandle.WaitOne(5000))
                    {
                        Declaration._logWriter.DebugLog("The command: " + Command + " no response.");
                    }

                }
                catch (Exception ex)
                {
                    Declaration._logWriter.ExceptionLog(ex.Message ?? "");
                    lock (retStr) retStr.Add("Cannot open " + comPort);
                }

                try
                {
                    serialPort.DataReceived -= (object sender, SerialDataReceivedEventArgs e) => { };
                    // Close runs after both success and failure of the first block. If Close
                    // throws, a "Cannot close" marker is added to the reply.
                    serialPort.Close();
                }
                catch (Exception ex)
                {
                    Declaration._logWriter.ExceptionLog(ex.Message ?? "");
                    lock (retStr) retStr.Add("Cannot close " + comPort);
                }

                lock (retStr) return new List<string>(retStr);
            }).Result;
        }

        /// <summary>
        /// Extracts one value from an AT reply. An empty prefix gives INVALID_PARAM, and a null or
        /// empty reply gives APP_AT_NO_RESPONSE. Any line containing "ERROR", then each serial
        /// marker in the order open, read, close, maps to its own code. Otherwise the text after
        /// the first line starting with startString is returned; for example, prefix "Model: " and
        /// line "Model: X" give "X". No matching line gives PARSE_VALUE_FAIL.
        /// </summary>
        private int parseAtSingleOutput(List<string> vs, string startString, out string outputAt)
        {
            outputAt = string.Empty;
            if (string.IsNullOrEmpty(startString))
            {
                return (int)Declaration.ResultCode.INVALID_PARAM;
            }
            if (vs != null && vs.Count > 0)
            {

                // ERROR is tested before the port markers, so a reply holding both is reported as
                // APP_RETURN_FAIL.
                if (vs.Any(s => s.Contains("ERROR")))
                {
                    return (int)Declaration.ResultCode.APP_RETURN_FAIL;
                }
                else if (vs.Any(s => s.Contains("Cannot open")))
                {
                    return (int)Declaration.ResultCode.COM_OPEN_FAIL;
                }
                else if (vs.Any(s => s.Contains("Received error")))
                {
                    return (int)Declaration.ResultCode.COM_RET_DATA_EXCEPTION;
                }
                else if (vs.Any(s => s.Contains("Cannot close")))
                {
                    return (int)Declaration.ResultCode.COM_CLOSE_FAIL;
                }
                else
                {
                    // Only the first line with the prefix is used, and the value is everything
                    // after the prefix, trailing text included.
                    foreach (var strTmp in vs)
                    {
                        if (strTmp.StartsWith(startString))
                        {
                            outputAt = strTmp.Substring(startString.Length);
                            return (int)Declaration.ResultCode.SUCCESS;
                        }
                    }
                    return (int)Declaration.ResultCode.PARSE_VALUE_FAIL;
                }
            }
            else
            {
                return (int)Declaration.ResultCode.APP_AT_NO_RESPONSE;
            }
        }

        /// <summary>
        /// Gets the connection point for IMbnDeviceServicesEvents from a new
        /// MbnDeviceServicesManager's IConnectionPointContainer, using the interface's GUID. The
        /// event sink uses it to receive the completion callbacks.
        /// </summary>
        private IConnectionPoint GetMbnDeviceServicesEventsConnectionPoint()
        {
            IConnectionPointContainer connectionPointContainer = new MbnDeviceServicesManager() as IConnectionPointContainer;
            Guid eventsIntfGuid = typeof(IMbnDeviceServicesEvents).GUID;
            IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref eventsIntfGuid, out connectionPoint);
            return connectionPoint;
        }

        /// <summary>
        /// Sets autoReset whatever the status is; DoATCommand does not check whether the open
        /// succeeded.
        /// </summary>
        private void ProcessOnOpenCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Declaration._logWriter.DebugLog(string.Format("ProcessOnOpenCommandSessionComplete, status: {0}, requestId: {1}", status, requestId));
            autoReset.Set();
        }

        /// <summary>
        /// Also sets autoReset without checking status. This releases DoATCommand's last 5-second
        /// wait.
        /// </summary>
        private void ProcessOnCloseCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Declaration._logWriter.DebugLog(string.Format("ProcessOnCloseCommandSessionComplete, status: {0}, requestId: {1}", status, requestId));
            autoReset.Set();

        }

        /// <summary>
        /// Handles only completions whose requestId equals the reqId at the head of atQ. Status 0
        /// decodes the data into lines; any other status stores a null response. Both set
        /// autoReset. A completion with any other ID is only logged, so DoATCommand waits out its
        /// 10 s.
        /// </summary>
        void ProcessOnQueryCommandComplete(IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId)
        {
            Declaration._logWriter.DebugLog(string.Format("ProcessOnQueryCommandComplete, responseId: {0}, status: {1}, requestId: {2}", responseId, status, requestId));

            List<string> resList = new List<string>();
            if (status == 0 && requestId == atQ.Peek().reqId)
            {
                // The reply ends at the first zero byte, or at the end of the array when there is
                // none. The (byte[]) cast below requires the data to be a byte array.
                int length = Array.IndexOf(deviceServiceData, (byte)0);

                if (length < 0)
                {
                    length = deviceServiceData.Length;
                }


                string ret = Encoding.ASCII.GetString((byte[])deviceServiceData, 0, length);
                Declaration._logWriter.DebugLog(@"response:" + "\n" + ret);
                // Example: "\r\nRevision: X\r\n\r\nOK\r\n" splits on '\r' into "", "\nRevision:
                // X", "\n", "\nOK", "\n". Trimming '\n' gives "", "Revision: X", "", "OK", and the
                // loop stops after OK, so any text after an OK or ERROR line is dropped. Unlike
                // the serial helper, this match is case-sensitive.
                var strList = ret.Split('\r');
                foreach (var str2 in strList)
                {
                    string tmp = str2.Trim('\n');
                    if (tmp.CompareTo("OK") == 0 || tmp.CompareTo("ERROR") == 0)
                    {
                        resList.Add(tmp);
                        break;
                    }
                    resList.Add(tmp);
                }

                // The response is stored on the head entry in place. executeATCmd dequeues that
                // same entry after DoATCommand returns.
                atQ.Peek().response = resList;
                autoReset.Set();
            }
            else if (status != 0 && requestId == atQ.Peek().reqId)
            {
                // A failed status leaves a null response, which executeATCmd turns into an empty
                // list.
                atQ.Peek().response = null;
                autoReset.Set();
            }
        }

    }
}
