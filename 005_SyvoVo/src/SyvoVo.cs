/*
 * Runs as a Windows service that watches mobile broadband (MBN) interfaces. When a supported
 * module in MBIM mode appears, it compares the module's firmware, carrier PRI and OEM PRI against
 * image files and registry settings, and flashes the chosen images over fastboot. Service start,
 * user logon and MBN ready-state events each begin a round by queuing CheckQmiAtReady on a shared
 * ObservableQueue. OnTaskItemCompleted receives every finished task and copies its output into
 * fields, while ImageSwitching queues commands, awaits the queue and reads those fields to choose
 * the next step. The switchState flags and matchedFound carry a round across the module reboot,
 * and progress goes to a separately launched notifier process through a named pipe client.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using CommandQ;
using LogWriter;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Globalization;
using static CommandQ.Declaration;

namespace SyvoVo
{
    public partial class SyvoVo : ServiceBase
    {
        #region Win service status.
        /// <summary>
        /// P/Invoke into the Win32 SetServiceStatus call. OnStart uses it to report the pending and
        /// running states straight to the Service Control Manager through
        /// ServiceBase.ServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
        /// <summary>
        /// The values equal the Win32 SERVICE_* current-state constants, because the enum travels
        /// unchanged in the dwCurrentState field of the native structure.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Mirrors the Win32 SERVICE_STATUS structure, which is passed by reference to native code,
        /// so the field order and the int sizes must stay as they are. Any field the caller does
        /// not set goes out as zero.
        /// </summary>
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };
        #endregion

        /// <summary>
        /// Result of util.GetModuleMode. Only Mbim leads to any work. ProcessOnReadyStateChange
        /// ends on NoModule, and an RmNet result there falls through with neither a log nor a task.
        /// </summary>
        public enum ModuleMode
        {
            NoModule,
            RmNet,
            Mbim,
        }

        /// <summary>
        /// Bit flags, so progress is stored as combinations. Switched | Rebooting is 4 | 8 = 12
        /// after a flash or reset request, and Switched | Rebooted is 4 | 32 = 36 once the module
        /// is back with no OEM step pending. Handlers test these with ==, so adding a bit to a
        /// stored state changes which branch matches.
        /// </summary>
        public enum SwitchState
        {
            None = 0,
            Checking = 1 << 0,
            Switching = 1 << 1,
            Switched = 1 << 2,
            Rebooting = 1 << 3,
            Oem_Rebooting = 1 << 4,
            Rebooted = 1 << 5,
        }

        /// <summary>
        /// Delegates wrapping the ProcessOn… handlers. RegisterForNotifications creates them and
        /// hands them to the event sinks.
        /// </summary>
        private OnInterfaceArrivalHandler m_OnInterfaceArrivalEventDelegate;
        private OnInterfaceRemovalHandler m_OnInterfaceRemovalEventDelegate;
        private OnReadyStateChangeHandler m_OnReadyStateChangeEventDelegate;
        private OnHomeProviderAvailableHandler m_OnHomeProviderAvailableEventDelegate;
        private OnInterfaceCapabilityAvailableHandler m_OnInterfaceCapabilityAvailableEventDelegate;
        /// <summary>
        /// Sinks created by RegisterForNotifications and disposed and set to null by
        /// DeRegisterForNotifications. A null sink is how RegisterForNotifications knows it has to
        /// register again.
        /// </summary>
        private InterfaceManagerEventsSink m_InterfaceManagerEventsSink;
        private InterfaceEventsSink m_InterfaceEventsSink;

        /// <summary>
        /// Interface that every TaskItem targets. Start, logon, home-provider and ready-state
        /// events set it, and an interface removal sets it to null.
        /// </summary>
        private MbnApi.IMbnInterface m_MbnInterface;
        /// <summary>
        /// Progress of the current round, read by the event handlers to decide whether to start,
        /// resume or ignore work. None means idle and is the only state from which start or logon
        /// begin a round.
        /// </summary>
        private SwitchState switchState;
        /// <summary>
        /// Accumulated MatchedFound bits. GetProperOem and GetProperCaFw OR their Match_Found into
        /// it, and ImageSwitching clears it when a round starts. OemGpsModeSwitching also clears it
        /// after the OEM step, so the next ready-state event no longer sees Oem.
        /// </summary>
        private MatchedFound matchedFound;
        /// <summary>
        /// Per-round module values. OnTaskItemCompleted copies them from task outputs,
        /// ImageSwitching resets them to empty when it starts and then reads them after each await.
        /// </summary>
        private string modelNameInModule;
        private string fsnInModule;
        private string qcnVerInModule;
        private string currentSkuInModule;
        private string currentOemPriVerInModule;
        private string currentCarrier;
        private string currentCarrierInModule;
        /// <summary>
        /// Registry switches filled by the GetRegKeys handler. When both are false, ImageSwitching
        /// stops before any image lookup and at most resets the module for a composition change.
        /// </summary>
        private bool autoSimMatched;
        private bool autoFwUpdated;
        /// <summary>
        /// Folder handed to ListImageFiles. ImageSwitching does not clear it, so it keeps the value
        /// last read from the registry.
        /// </summary>
        private string detectFolder;
        /// <summary>
        /// Preferred version from the registry. An empty value skips the no-downgrade check. The
        /// value "0" stops the carrier PRI download and leaves only an OEM-only flash.
        /// </summary>
        private string preferredVer;
        private string genericPrefVer;
        private string ptcrbPrefVer;
        private bool allowDowngrade;
        /// <summary>
        /// Preferred USB composition as a hexadecimal string. ImageSwitching may rewrite it in
        /// place when its RmNet bit is set.
        /// </summary>
        private string prefUsbcomp;
        private int prefGpsAnt;
        private string allowOemPriUpgrade;
        /// <summary>
        /// Fastboot device serial. The GetFastbootDevices handler stores it, and the getFastbootSN
        /// delegate of each flash task reads it when called.
        /// </summary>
        private string fastbootSn;
        /// <summary>
        /// SKU values read from the registry and compared one by one against currentSkuInModule.
        /// </summary>
        private List<string> regSkuId;
        private bool efsUpdated;
        private bool currentCarrierIsNAM;
        private string currentVer;
        private string currentCapriVerInModule;
        private byte currentGpsAnt;
        private string currentUsbcomp;
        /// <summary>
        /// Set from the GetMisMatched output. After the post-reboot check, true starts another
        /// ImageSwitching round. It also prevents the no-downgrade skip.
        /// </summary>
        private bool misMatched;
        private int getOemPriInfo;
        /// <summary>
        /// Set on arrival so that the next ready-state event tolerates failure and off states; that
        /// event clears it once the state is usable.
        /// </summary>
        private bool getOnArrival;
        private bool getOnRemoval;
        /// <summary>
        /// True only after a SetUsbcomp task succeeded in this round. It forces a module reset even
        /// when nothing is flashed, and it keeps switchState when the interface is removed during
        /// that reset.
        /// </summary>
        private bool setUsbcomp;
        private readonly int adbBitMask;

        private Util util;
        /// <summary>
        /// Single command queue for every module command. Its TaskItemCompleted event feeds
        /// OnTaskItemCompleted, and WaitForCompletionAsync lets ImageSwitching wait for a batch.
        /// </summary>
        private CommandQ.ObservableQueue queue;
        private List<Mcc_Mnc_Carrier> mcc_Mnc_Carriers;
        /// <summary>
        /// Firmware slots and carrier PRI entries reported by GetModuleInfo_QC511. They are input
        /// to GetProperCaFw, and the carrier entries are searched when a stored PRI is preferred.
        /// </summary>
        private List<Fw_Slot_Info> fw_Slot_Infos;
        private List<Carrier_Pri_Version> carrier_Slot_Infos;
        /// <summary>
        /// Image files found by ListImageFiles. The field is null from the start of each round
        /// until that task succeeds.
        /// </summary>
        private List<Image_Info> allImageFiles;
        /// <summary>
        /// Paths chosen for flashing in this round. The OEM file is added before the carrier and
        /// firmware files, and this same list object is handed to each FastbootFlashInput.
        /// </summary>
        private List<string> downloadFiles;
        /// <summary>
        /// Pipe used to send the NOTIFY_* strings to the notifier process.
        /// </summary>
        private NamedPipeClient pipeClient;
        /// <summary>
        /// Field that ImageSwitching and ProcessOnReadyStateChange use for the tasks they queue.
        /// Several methods declare a local of the same name that hides it.
        /// </summary>
        private TaskItem taskitem;
        /// <summary>
        /// Progress messages sent through pipeClient, chosen by outcome. For example, Rebooting
        /// follows a successful flash and Fw_Download_Fail a failed one.
        /// </summary>
        private readonly string NOTIFY_START_DOWNLOAD = "Start_Download";
        private readonly string NOTIFY_DOWNLOADING = "Downloading";
        private readonly string NOTIFY_REBOOTING = "Rebooting";
        private readonly string NOTIFY_NO_DOWNLOAD_REBOOTING = "No_Download_Rebooting";
        private readonly string NOTIFY_REBOOTED = "Rebooted";
        private readonly string NOTIFY_NO_DEVICE = "No_Device";
        private readonly string NOTIFY_MISMATCH = "Mismatch";
        private readonly string NOTIFY_DOWNLOAD_FAIL = "Fw_Download_Fail";
        private readonly string NOTIFY_EFS_DOWNLOAD = "Start_EFS_Download";
        private readonly string NOTIFY_EFS_FAIL = "EFS_Download_Fail";
        /// <summary>
        /// Process name checked by util.LaunchNotifier and util.KillProcess. notifierPath adds .exe
        /// and puts the file in the service's base directory.
        /// </summary>
        private const string notifierName = "CallaRexNotifier_EM86";
        private const string chipName = "EM8695";
        private string notifierPath;

        /// <summary>
        /// Sets every string field to empty so that later CompareTo and Contains calls have a
        /// value. It then builds the helpers and the queue, hooks the completion event, installs
        /// the shared logger and settings in Declaration, and registers for MBN events.
        /// </summary>
        public SyvoVo()
        {
            modelNameInModule = string.Empty;
            fsnInModule = string.Empty;
            qcnVerInModule = string.Empty;
            currentSkuInModule = string.Empty;
            currentOemPriVerInModule = string.Empty;
            currentCarrier = string.Empty;
            currentCarrierInModule = string.Empty;
            detectFolder = string.Empty;
            preferredVer = string.Empty;
            genericPrefVer = string.Empty;
            ptcrbPrefVer = string.Empty;
            prefUsbcomp = string.Empty;
            allowOemPriUpgrade = string.Empty;
            fastbootSn = string.Empty;
            currentVer = string.Empty;
            currentCapriVerInModule = string.Empty;
            currentUsbcomp = string.Empty;
            adbBitMask = 0x00000002;
            util = new Util();
            queue = new ObservableQueue();
            fw_Slot_Infos = new List<Fw_Slot_Info>();
            carrier_Slot_Infos = new List<Carrier_Pri_Version>();
            downloadFiles = new List<string>();
            pipeClient = new NamedPipeClient();
            notifierPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, notifierName + ".exe");

            InitializeComponent();

            // Subscribing before RegisterForNotifications means a task queued by an early MBN
            // event already reaches OnTaskItemCompleted.
            queue.TaskItemCompleted += OnTaskItemCompleted;

            // Declaration._logWriter and Declaration._settings are static and shared with the
            // command library. Both are assigned here, before this class queues any task.
            Declaration._logWriter = new FileLogWriter();

            // Settings for the command library: the fastboot executable under ..\driver\adb
            // relative to the base directory (the same path ImageSwitching checks), the hardware
            // IDs, the MBIM model settings, and the registry key from which the service's values
            // are read.
            Declaration._settings = new Declaration.Settings
                (new Declaration.Fastboot_Settings
                    (Path.Combine(new string[]
                    {
                        AppDomain.CurrentDomain.BaseDirectory, "..", "driver",
                        "adb", "fastboot.exe"
                    })),
                new Declaration.Hardware_ID("VID_1199&PID_90E5&MI_03", "VID_1199&PID_90E6"),
                new Declaration.Mbim_Settings(Declaration.ModelName.EM86xx, "{6427015F-579D-48F5-8C54-F43E23248078}", 1),
                // for EM86xx - MBIM
                new Declaration.Registry_Settings
                    (@"SOFTWARE\WOW6432Node\JalleTro Inc\SyvoVo",
                        Declaration.extModelName.extEM86xx)
            );

            // Registering here gives the service interface events from construction on. The call
            // from OnStart creates nothing while both sinks are still non-null.
            RegisterForNotifications();
        }

        #region Service start and stop
        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the
        /// service by the Service Control Manager (SCM) or when the operating system starts
        /// (for a service that starts automatically). Specifies actions to take when the
        /// service starts.
        /// </summary>
        /// <param name="args"> Data passed by the start command. </param>
        protected override void OnStart(string[] args)
        {
            Declaration._logWriter.DebugLog("In OnStart.");
            // A start after a stop registers again for the MBN events the stop released.
            RegisterForNotifications();

            // Reports START_PENDING with a 100000 ms wait hint before the module check and RUNNING
            // at the end. The other fields of the structure stay zero.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            // Only an idle service begins a check. If a round is already under way, start just
            // reports running.
            if (switchState == SwitchState.None)
            {
                switchState = SwitchState.Checking;
                object objInterface;
                // Besides the mode, GetModuleMode returns the interface object through
                // objInterface, and the Mbim branch casts that object to IMbnInterface.
                ModuleMode moduleMode = util.GetModuleMode(out objInterface);
                // A module in RmNet mode is treated like no module.
                if (moduleMode == ModuleMode.NoModule || moduleMode == ModuleMode.RmNet)
                {
                    Declaration._logWriter.DebugLog("No EM8695 interfaces.");
                    switchState = SwitchState.None;
                }
                else if (moduleMode == ModuleMode.Mbim)
                {
                    m_MbnInterface = (MbnApi.IMbnInterface)objInterface;

                    // The round goes on only if the notifier can be launched. Otherwise the state
                    // returns to None so that a later event can try again.
                    if (!util.LaunchNotifier(notifierName, notifierPath, "OnStart"))
                    {
                        Declaration._logWriter.DebugLog(MethodBase.GetCurrentMethod().Name + "(): Cannot launch " + notifierName);
                        switchState = SwitchState.None;
                    }
                    else
                    {
                        // Only the Checking state queues the readiness probe. Its success in
                        // OnTaskItemCompleted is what calls ImageSwitching.
                        if (switchState == SwitchState.Checking)
                        {
                            TaskItem taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.CheckQmiAtReady, null,
                                                            20, 3000);
                            queue.Enqueue(taskitem);
                        }
                    }
                }
            }

            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// When implemented in a derived class, executes when the Service Control Manager (SCM)
        /// passes a SessionChange event
        /// OnSessionChange is executed when a change event is received from the Terminal Server
        /// session. In addition, if the service handles session change notifications, it is
        /// executed when the status of the session changes.
        /// </summary>
        /// <param name="changeDescription"> Value indicating the event that has occurred. </param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Only SessionLogon repeats the start-time check; other reasons are only logged. The
            // steps match OnStart without the service-status reports, and each stop condition
            // returns early.
            Declaration._logWriter.DebugLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] OnSessionChange: {changeDescription.Reason}");
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                if (switchState == SwitchState.None)
                {
                    switchState = SwitchState.Checking;
                    object objInterface;
                    ModuleMode moduleMode = util.GetModuleMode(out objInterface);
                    if (moduleMode == ModuleMode.NoModule || moduleMode == ModuleMode.RmNet)
                    {
                        Declaration._logWriter.DebugLog("No EM8695 interfaces.");
                        switchState = SwitchState.None;
                        return;
                    }
                    else if (moduleMode == ModuleMode.Mbim)
                    {
                        m_MbnInterface = (MbnApi.IMbnInterface)objInterface;

                        if (!util.LaunchNotifier(notifierName, notifierPath, "OnSessionChange"))
                        {
                            Declaration._logWriter.DebugLog(MethodBase.GetCurrentMethod().Name + "(): Cannot launch " + notifierName);
                            switchState = SwitchState.None;
                            return;
                        }
                        else
                        {
                            if (switchState == SwitchState.Checking)
                            {
                                TaskItem taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.CheckQmiAtReady, null,
                                                                20, 3000);
                                queue.Enqueue(taskitem);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes when a Stop command is received by the service.
        /// Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop()
        {
            Declaration._logWriter.DebugLog("OnStop()");
            // Removes the MBN sinks and then closes the notifier. switchState, matchedFound and
            // any queued tasks are left as they are.
            DeRegisterForNotifications();

            // close notifier if it is detected.
            util.KillProcess(notifierName);
        }
        #endregion

        #region Main process
        /// <summary>
        /// Completion handler for every TaskItem, raised by the queue. Most cases copy values from
        /// item.Output, a Dictionary&lt;string, object&gt; with fixed key names, into fields when
        /// Result is 0, and log otherwise; ImageSwitching reads those fields after awaiting the
        /// queue. CheckQmiAtReady starts or resumes a round, and the fastboot cases move
        /// switchState and send notifier messages.
        /// </summary>
        private async void OnTaskItemCompleted(TaskItem item)
        {
            switch (item.Cmd)
            {
                case Declaration.Cmds.CheckQmiAtReady:
                #region
                {
                    // Success means the module answers. What follows depends on where the round
                    // stands.
                    if (item.Result == 0)
                    {
                        // A fresh round, so the whole comparison starts.
                        if (switchState == SwitchState.Checking)
                        {
                            ImageSwitching();
                        }
                        else if (switchState == (SwitchState.Switched | SwitchState.Rebooting))
                        {
                            // The module is back after a flash or reset. When an OEM PRI was part
                            // of the round, the OEM GPS mode step runs, and its handler resets the
                            // module once more.
                            if ((matchedFound & MatchedFound.Oem) == MatchedFound.Oem)
                            {
                                TaskItem taskItem = new TaskItem(m_MbnInterface, Declaration.Cmds.OemGpsModeSwitching, null,
                                                                4, 30000);
                                queue.Enqueue(taskItem);
                            }
                        }
                        else if(switchState == (SwitchState.Switched | SwitchState.Rebooted))
                        {
                            // The module is back after the last reboot, so the version and carrier
                            // are read again and the module is asked whether it still mismatches.
                            TaskItem taskItem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetModuleInfo, null,
                                                                3, 3000);
                            queue.Enqueue(taskItem);
                            taskItem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetMisMatched, null,
                                                                3, 3000);
                            queue.Enqueue(taskItem);
                            // Waiting for both tasks ensures misMatched holds the fresh answer
                            // before the round is closed.
                            await queue.WaitForCompletionAsync();
                            Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                            // The round ends here. A mismatch starts a new round at once, and
                            // ImageSwitching immediately replaces None with Switching.
                            switchState = SwitchState.None;
                            if (misMatched)
                                ImageSwitching();
                        }
                    }
                    else
                    {
                        // switchState is left as it was. A later ready-state event queues the
                        // probe again, while start and logon act only from None.
                        Declaration._logWriter.DebugLog("QMI or AT not ready. Stop this action.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetModelName:
                #region
                {
                    if (item.Result == 0)
                    {
                        // The dictionary casts in these cases expect item.Output to be a
                        // Dictionary<string, object> holding the named key whenever Result is 0.
                        modelNameInModule = ((Dictionary<string, object>)item.Output)["Model_Name"].ToString();
                        Declaration._logWriter.DebugLog($"Model name: {modelNameInModule}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get model name.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetSwVersion:
                #region
                {
                    if (item.Result == 0)
                    {
                        Declaration._logWriter.DebugLog($"Software versoin: {((Dictionary<string, object>)item.Output)["Sw_Ver"] as string}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get software version.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetFsn:
                #region
                {
                    if (item.Result == 0)
                    {
                        fsnInModule = ((Dictionary<string, object>)item.Output)["Fsn"].ToString();
                        Declaration._logWriter.DebugLog($"FSN: {fsnInModule}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get FSN.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetSku:
                #region
                {
                    if (item.Result == 0)
                    {
                        currentSkuInModule = ((Dictionary<string, object>)item.Output)["Sku"].ToString();
                        Declaration._logWriter.DebugLog($"currentSkuInModule: {currentSkuInModule}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get Sku.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetOemPriInfo:
                #region
                {
                    if (item.Result == 0)
                    {
                        // This version is handed, together with the SKU, to GetProperOem as the
                        // module's current OEM PRI.
                        currentOemPriVerInModule = ((Dictionary<string, object>)item.Output)["Oem_Ver"].ToString();
                        Declaration._logWriter.DebugLog($"currentOemPriVerInModule: {currentOemPriVerInModule}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get OEM PRI info.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetCurrentCarrier:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Current_Carrier_Is_Nam must be a boxed bool. currentCarrier is also the
                        // carrier given to the registry lookup.
                        currentCarrier = ((Dictionary<string, object>)item.Output)["Current_Carrier"].ToString();
                        currentCarrierIsNAM = (Boolean)((Dictionary<string, object>)item.Output)["Current_Carrier_Is_Nam"];
                        Declaration._logWriter.DebugLog($"currentCarrier: {currentCarrier}");
                        Declaration._logWriter.DebugLog($"currentCarrierIsNAM: {currentCarrierIsNAM}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get current carrier.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetRegKeys:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Read_Registry_Key maps each RegKey to a value that is already typed.
                        // Each cast below needs exactly a bool, int, string or List<string> as its
                        // case expects, and keys without a case are ignored.
                        foreach (var pair in ((Dictionary<string, object>)item.Output)["Read_Registry_Key"] as Dictionary<Declaration.RegKey, object>)
                        {
                            switch (pair.Key)
                            {
                                case Declaration.RegKey.autoSimMatched:
                                    autoSimMatched = (bool)pair.Value;
                                    Declaration._logWriter.DebugLog($"autoSimMatched = {autoSimMatched}");
                                    break;
                                case Declaration.RegKey.autoFwUpdated:
                                    autoFwUpdated = (bool)pair.Value;
                                    Declaration._logWriter.DebugLog($"autoFwUpdated = {autoFwUpdated}");
                                    break;
                                case Declaration.RegKey.detectFolder:
                                    detectFolder = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"detectFolder = {detectFolder}");
                                    break;
                                case Declaration.RegKey.preferredVer:
                                    preferredVer = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"preferredVer = {preferredVer}");
                                    break;
                                case Declaration.RegKey.genericPrefVer:
                                    genericPrefVer = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"genericPrefVer = {genericPrefVer}");
                                    break;
                                case Declaration.RegKey.ptcrbPrefVer:
                                    ptcrbPrefVer = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"ptcrbPrefVer = {ptcrbPrefVer}");
                                    break;
                                case Declaration.RegKey.allowDowngrade:
                                    allowDowngrade = (bool)pair.Value;
                                    Declaration._logWriter.DebugLog($"allowDowngrade = {allowDowngrade}");
                                    break;
                                case Declaration.RegKey.prefUsbcomp:
                                    prefUsbcomp = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"prefUsbcomp = {prefUsbcomp}");
                                    break;
                                case Declaration.RegKey.prefGpsAnt:
                                    prefGpsAnt = (int)pair.Value;
                                    Declaration._logWriter.DebugLog($"prefGpsAnt = {prefGpsAnt}");
                                    break;
                                case Declaration.RegKey.allowOemPriUpgrade:
                                    allowOemPriUpgrade = pair.Value as string;
                                    Declaration._logWriter.DebugLog($"allowOemPriUpgrade = {allowOemPriUpgrade}");
                                    break;
                                case Declaration.RegKey.skuId:
                                    regSkuId = pair.Value as List<string>;
                                    Declaration._logWriter.DebugLog($"regSkuId = {string.Join(", ", regSkuId)}");
                                    break;
                                case Declaration.RegKey.efsUpdated:
                                    efsUpdated = (bool)pair.Value;
                                    Declaration._logWriter.DebugLog($"efsUpdated = {efsUpdated}");
                                    break;
                            }

                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get registry key.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetModuleInfo:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Fw_Ver, Carrier_In_Module and CaPri_Ver_In_Module are the same keys that
                        // ImageSwitching sends with SetPreferCarrier.
                        currentVer = ((Dictionary<string, object>)item.Output)["Fw_Ver"].ToString();
                        currentCarrierInModule = ((Dictionary<string, object>)item.Output)["Carrier_In_Module"].ToString();
                        currentCapriVerInModule = ((Dictionary<string, object>)item.Output)["CaPri_Ver_In_Module"].ToString();

                        Declaration._logWriter.DebugLog($"currentVer: {currentVer}");
                        Declaration._logWriter.DebugLog($"currentCarrierInModule: {currentCarrierInModule}");
                        Declaration._logWriter.DebugLog($"currentCapriVerInModule: {currentCapriVerInModule}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get module info.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.SetAutoSimOff:
                #region
                {
                    if (item.Result == 0)
                    {
                        Declaration._logWriter.DebugLog("Set auto sim off.");
                    }
                    else if (item.Result == 2)
                    {
                        // Module doesn't support at!autosim, expected result
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot set auto sim off.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetMisMatched:
                #region
                {
                    if (item.Result == 0)
                    {
                        misMatched = (bool)((Dictionary<string, object>)item.Output)["Mismatched"];
                        Declaration._logWriter.DebugLog($"misMatched: {misMatched}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get mismatched.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetUsbcomp:
                #region
                {
                    if (item.Result == 0)
                    {
                        // The composition is stored as reported. ImageSwitching tests it by
                        // substring against prefUsbcomp.
                        currentUsbcomp = ((Dictionary<string, object>)item.Output)["Usbcomp"].ToString();
                        Declaration._logWriter.DebugLog($"currentUsbcomp: {currentUsbcomp}");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get current USB composition.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.SetUsbcomp:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Recorded for the later decision to reset the module even when no image
                        // is flashed.
                        setUsbcomp = true;
                        Declaration._logWriter.DebugLog("Set USB composition succuessfully.");
                    }
                    else
                    {
                        setUsbcomp = false;
                        Declaration._logWriter.DebugLog("Failed to set USB composition.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetModuleInfo_QC511:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Both lists are replaced, not merged. An as-cast gives null if the output
                        // holds some other type.
                        fw_Slot_Infos = ((Dictionary<string, object>)item.Output)["Fw_Infos"] as List<Fw_Slot_Info>;
                        carrier_Slot_Infos = ((Dictionary<string, object>)item.Output)["CaPri_Infos"] as List<Carrier_Pri_Version>;

                        foreach (var slot in fw_Slot_Infos)
                        {
                            Declaration._logWriter.DebugLog($"slot.slot: {slot.slot}, slot.status: {slot.status}, slot.lru: {slot.lru}, slot.version: {slot.version}");
                            if (slot.actived)
                            {
                                Declaration._logWriter.DebugLog($"Active FW image is at slot {slot.slot}");
                            }
                        }

                        foreach (var pri in carrier_Slot_Infos)
                        {
                            Declaration._logWriter.DebugLog($"pri.carrier_name: {pri.carrier_name}, pri.version: {pri.version}, pri.capri_version: {pri.capri_version}");
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Failed to list module firmware.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.OemGpsModeSwitching:
                #region                
                {
                    // The value stays 0 when OemPriInfo is missing or empty. A value that is
                    // present must parse as a decimal int.
                    int currentoempriinfoValue = 0;
                    if (((Dictionary<string, object>)item.Output).TryGetValue("OemPriInfo", out object oemPriInfo) && !string.IsNullOrEmpty(oemPriInfo as string))
                    {
                        currentoempriinfoValue = int.Parse(oemPriInfo as string);
                    }


                    // Result 1 is the answer the log treats as fine. Any other result is only
                    // logged, and the reset below still runs.
                    if (item.Result == 1)
                    {
                        Declaration._logWriter.DebugLog($"at!getoempriinfo=1 got value {currentoempriinfoValue}, it's ok to reset.");
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Didn't get 2 or 3 from at!getoempriinfo=1");
                    }

                    // clear matched found
                    matchedFound = 0;

                    // Resets the module. With Oem now cleared, the next usable ready-state event
                    // moves Switched | Rebooting to Switched | Rebooted, and the final check runs.
                    TaskItem taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null,
                                                                3, 3000);
                    queue.Enqueue(taskitem);
                }
                #endregion
                break;
                case Declaration.Cmds.ListImageFiles:
                #region
                {
                    if (item.Result == 0)
                    {
                        // An empty list is only logged. GetProperOem and GetProperCaFw still run
                        // with it.
                        allImageFiles = ((Dictionary<string, object>)item.Output)["ListImageFiles"] as List<Image_Info>;
                        if (allImageFiles.Count == 0)
                        {
                            Declaration._logWriter.DebugLog($"No image files in {detectFolder}");
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get all image files.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetProperOem:
                #region
                {
                    if (item.Result == 0)
                    {
                        string properOem = ((Dictionary<string, object>)item.Output)["Proper_Oem_File"] as string;
                        // The Match_Found bits are ORed in, so bits from GetProperOem stay when
                        // GetProperCaFw adds its own.
                        matchedFound |= (MatchedFound)((Dictionary<string, object>)item.Output)["Match_Found"];
                        if ((matchedFound & MatchedFound.Oem) == MatchedFound.Oem)
                        {
                            if (string.IsNullOrEmpty(properOem))
                            {
                                Declaration._logWriter.DebugLog("No target OEM file found.");
                            }
                            else
                            {
                                Declaration._logWriter.DebugLog($"Got the target OEM file: {Path.GetFileName(properOem)}");
                                // This OEM file enters downloadFiles ahead of any carrier or
                                // firmware file, because GetProperOem runs first.
                                downloadFiles.Add(properOem);
                            }
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("No target OEM file found.");
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get proper oem file.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetProperCaFw:
                #region
                {
                    if (item.Result == 0)
                    {
                        List<string> properCaFw = ((Dictionary<string, object>)item.Output)["Proper_CaFw_File"] as List<string>;
                        matchedFound |= (MatchedFound)((Dictionary<string, object>)item.Output)["Match_Found"];

                        // Files are taken only when the accumulated bits equal one of the values
                        // in Declaration.bothFound. A null or empty list is only logged.
                        if (Array.IndexOf(Declaration.bothFound, (int)matchedFound) != -1)
                        {
                            if (properCaFw == null || properCaFw.Count == 0)
                            {
                                Declaration._logWriter.DebugLog("No target Carrier and FW files found.");
                            }
                            else
                            {
                                foreach (var each in properCaFw)
                                {
                                    Declaration._logWriter.DebugLog($"Got the target Carrier and FW files: {Path.GetFileName(each)}");
                                    downloadFiles.Add(each);
                                }
                            }
                        }
                        else
                        {
                            Declaration._logWriter.DebugLog("No target Carrier and FW files found.");
                        }
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog("Cannot get proper carrier and fw files.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.SetPreferCarrier:
                #region
                {
                    if (item.Result == 0)
                    {
                        Declaration._logWriter.DebugLog("Set prefer module info successfully.");
                    }
                    else
                    {
                        Declaration._logWriter.ErrorLog("Failed to set prefer module info.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.FastBootFlashing:
                #region
                {
                    // Result -6 is also counted as entering fastboot mode. Any other failure ends
                    // the round by setting None.
                    if (item.Result == 0 || item.Result == -6)
                    {
                        Declaration._logWriter.DebugLog("Enter fastboot mode.");
                    }
                    else
                    {
                        switchState = SwitchState.None;
                        Declaration._logWriter.ErrorLog("Cannot enter fastboot mode.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.GetFastbootDevices:
                #region
                {
                    if (item.Result == 0)
                    {
                        // The FastBootFlashingFile task was queued before this serial was known.
                        // It picks the serial up through its getFastbootSN delegate.
                        Fastboot_Ready_Info fastbootReadyInfo = (Fastboot_Ready_Info)((Dictionary<string, object>)item.Output)["Fastboot_Is_Ready"];
                        fastbootSn = fastbootReadyInfo.deviceSN;
                        Declaration._logWriter.DebugLog($"Got the fastboot device: {fastbootSn}");
                        // The notifier hears that the download is under way only once a device has
                        // been found.
                        await pipeClient.SendMessage(NOTIFY_DOWNLOADING);
                    }
                    else
                    {
                        switchState = SwitchState.None;
                        Declaration._logWriter.ErrorLog("Cannot get fastboot devices.");
                        await pipeClient.SendMessage(NOTIFY_NO_DEVICE);
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.FastBootFlashingFile:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Switched | Rebooting makes the next usable ready-state event, after the
                        // module restarts, resume the round.
                        switchState = SwitchState.Switched | SwitchState.Rebooting;
                        await pipeClient.SendMessage(NOTIFY_REBOOTING);
                        Declaration._logWriter.DebugLog("Fastboot flashing is completely.");
                    }
                    else
                    {
                        switchState = SwitchState.None;
                        await pipeClient.SendMessage(NOTIFY_DOWNLOAD_FAIL);
                        Declaration._logWriter.DebugLog("Fastboot flashing is fail.");
                    }
                }
                #endregion
                break;

                case Declaration.Cmds.CheckMd5:
                #region
                {
                    if (item.Result == 0)
                    {
                        // Success here sets the same post-flash state as FastBootFlashingFile but
                        // sends no notifier message.
                        switchState = SwitchState.Switched | SwitchState.Rebooting;
                        Declaration._logWriter.DebugLog("Fastboot flashing is completely.");
                    }
                    else
                    {
                        switchState = SwitchState.None;

                        // Combo_Command names the sub-step that failed, so the matching message
                        // can be sent. Any other sub-step sends nothing.
                        if (((Dictionary<string, object>)item.Output).TryGetValue("Combo_Command", out object outValue))
                        {
                            switch ((Declaration.Cmds)outValue)
                            {
                                case Declaration.Cmds.GetFastbootDevices:
                                    await pipeClient.SendMessage(NOTIFY_NO_DEVICE);
                                    break;

                                case Declaration.Cmds.FastBootFlashingFile:
                                    await pipeClient.SendMessage(NOTIFY_DOWNLOAD_FAIL);
                                    break;
                            }
                        }
                    }
                }
                #endregion
                break;
            }
        }

        /// <summary>
        /// Runs one comparison round. After clearing per-round fields it queues commands in stages,
        /// awaiting the queue after each so that OnTaskItemCompleted has stored their outputs:
        /// module queries, registry keys, the SKU check, USB composition, the image list, the OEM
        /// match, the version policy, module slots and the carrier/firmware match. It ends by
        /// queuing a fastboot flash, by queuing a module reset, or by setting None. The flash tasks
        /// are not awaited, so their handlers carry the round on.
        /// </summary>
        private async void ImageSwitching()
        {
            // Clearing matchedFound and downloadFiles first keeps bits and files from the last
            // round out of this one. Switching also makes ProcessOnReadyStateChange ignore events
            // until the round settles.
            matchedFound = 0;
            switchState = SwitchState.Switching;
            downloadFiles.Clear();
            currentCarrierIsNAM = false;
            currentVer = string.Empty;
            currentCarrier = string.Empty;
            currentCarrierInModule = string.Empty;
            currentCapriVerInModule = string.Empty;
            currentOemPriVerInModule = string.Empty;
            currentSkuInModule = string.Empty;
            currentGpsAnt = 0;
            preferredVer = string.Empty;
            modelNameInModule = string.Empty;
            qcnVerInModule = string.Empty;
            currentUsbcomp = string.Empty;
            setUsbcomp = false;
            fastbootSn = string.Empty;
            allImageFiles = null;


            // cleanup
            util.KillProcess("fastboot");
            // This is the same path as the fastboot setting built in the constructor. Without the
            // executable, the round stops before any command is sent.
            string path = Path.Combine(new string[] { AppDomain.CurrentDomain.BaseDirectory, "..", "driver", "adb", "fastboot.exe" });
            if (File.Exists(path) == false)
            {
                Declaration._logWriter.ErrorLog($"{path} doesn't exist. Do nothing.");
                switchState = SwitchState.None;
                return;
            }

            // get sw version and model name, generic or ptcrb
            for (int i = (int)Declaration.Cmds.GetModelName; i <= (int)Declaration.Cmds.GetMisMatched; i++)
            {
                // Queues every Cmds value whose integer lies from GetModelName to GetMisMatched
                // inclusive, so the declaration order of Cmds decides which queries run here.
                TaskItem taskitem = new TaskItem(m_MbnInterface, (Declaration.Cmds)i, null,
                                                        3, 3000);
                queue.Enqueue(taskitem);
            }
            await queue.WaitForCompletionAsync();

            // As logged, AllTasksProcessed being false means a query in the batch failed, and the
            // round drops back to None.
            if (queue.AllTasksProcessed == false)
            {
                Declaration._logWriter.ErrorLog("One of commands was fail. Stop image switch.");
                switchState = SwitchState.None;
                return;
            }

            // RegKey.none goes in as the key together with the carrier just read by
            // GetCurrentCarrier.
            Get_Registry_Key_Input registryInput = new Get_Registry_Key_Input();
            registryInput.key = Declaration.RegKey.none;
            registryInput.carrier = currentCarrier;
            TaskItem taskitem2 = new TaskItem(m_MbnInterface, Declaration.Cmds.GetRegKeys, registryInput,
                                                    3, 3000);
            queue.Enqueue(taskitem2);
            await queue.WaitForCompletionAsync();

            // Without the registry values, regSkuId among them, the round is abandoned too.
            if (queue.AllTasksProcessed == false)
            {
                Declaration._logWriter.ErrorLog("Cannot get registry key. Stop image switch.");
                switchState = SwitchState.None;
                return;
            }

            // regSkuId is only assigned by the GetRegKeys handler. An empty list means any module
            // SKU is accepted.
            if (regSkuId.Count() != 0)
            {
                Boolean isGoodSku = false;
                foreach (String str in regSkuId)
                {
                    // CompareTo is culture-aware and case-sensitive, so only an equal string
                    // passes. Example: module SKU 1103 with list 1102, 1103 passes, while the list
                    // 1102 alone stops the round.
                    if(currentSkuInModule.CompareTo(str) == 0)
                    {
                        isGoodSku = true;
                        break;
                    }
                }
                if (!isGoodSku)
                {
                    Declaration._logWriter.ErrorLog($"Current Sku in module: {currentSkuInModule} is not match with the installer: {String.Join(", ", regSkuId)}. Do nothing.");
                    switchState = SwitchState.None;
                    return;
                }
            }

            // The composition is queried before the auto-setting checks, because a changed
            // composition still leads to a reset even when nothing is flashed.
            taskitem2 = new TaskItem(m_MbnInterface, Declaration.Cmds.GetUsbcomp, null, 3, 3000);
            queue.Enqueue(taskitem2);
            await queue.WaitForCompletionAsync();

            // Nothing is changed when the current composition could not be read.
            if (!string.IsNullOrEmpty(currentUsbcomp))
            {
                int addRmNetBit = 0x00000100; // include RmNet bit
                // A string that is not hex leaves the parsed value at 0. Example: prefUsbcomp 10D
                // and currentUsbcomp 20D give networkType (0x20D >> 8) & 0xFF = 2. The 0x100 bit
                // of 0x10D is cleared to 0x0D, which is ORed with 2 << 8 to give 0x20D, so
                // prefUsbcomp becomes "20D" and no change is needed.
                int.TryParse(prefUsbcomp, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int iprefUsbcomp);
                int.TryParse(currentUsbcomp, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int iCurrentUsbcomp);
                int networkType = (iCurrentUsbcomp >> 8) & 0x000000ff;
                if((iprefUsbcomp & addRmNetBit) != 0)
                {
                    Declaration._logWriter.DebugLog($"Prefered USBComp contains RmNet bit. Disable the bit and combine current network type.");
                    addRmNetBit = ~addRmNetBit;
                    iprefUsbcomp = iprefUsbcomp & addRmNetBit;
                    iprefUsbcomp = iprefUsbcomp | (networkType << 8);
                    prefUsbcomp = iprefUsbcomp.ToString("X");
                    Declaration._logWriter.DebugLog($"Changed prefUsbcomp: {prefUsbcomp}");
                }

                // This is a substring test on the text. ToString("X") yields upper-case hex
                // without leading zeros, so the module's reported form must contain exactly that
                // text.
                if (!currentUsbcomp.Contains(prefUsbcomp))
                {
                    Declaration._logWriter.DebugLog($"set USBComp to {prefUsbcomp}");
                    TaskItem taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.SetUsbcomp, prefUsbcomp,
                                                    3, 3000);
                    queue.Enqueue(taskitem);
                    await queue.WaitForCompletionAsync();
                }
                else
                {
                    Declaration._logWriter.DebugLog("No need to change USBComp.");
                }
            }

            // With both automatic options off, only a changed composition leads to anything. It
            // resets the module and sets Switched | Rebooting so that the round resumes after the
            // reboot.
            if (!autoSimMatched && !autoFwUpdated)
            {
                Declaration._logWriter.DebugLog($"Both Auto SIM Matched & Auto FW Updated are False. Do nothing.");
                switchState = SwitchState.None;

                if (setUsbcomp)
                {
                    Declaration._logWriter.DebugLog("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                    await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                    switchState = SwitchState.Switched | SwitchState.Rebooting;
                    TaskItem taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null,
                                                    3, 3000);
                    queue.Enqueue(taskitem);

                }

                Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                return;
            }

            // Both match steps need the image list. allImageFiles stays null if this task fails.
            TaskItem taskItem = new TaskItem(m_MbnInterface, Declaration.Cmds.ListImageFiles, (object)this.detectFolder, 3, 3000);
            this.queue.Enqueue(taskItem);
            await this.queue.WaitForCompletionAsync();

            // The OEM PRI is matched on the module's current OEM PRI version and SKU.
            Get_Proper_Oem_input getProperOem_Input = new Get_Proper_Oem_input();
            getProperOem_Input.currentOemPriVer = currentOemPriVerInModule;
            getProperOem_Input.currentSku = currentSkuInModule;
            getProperOem_Input.allImageFiles = allImageFiles;

            taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetProperOem, getProperOem_Input, 3, 3000);
            queue.Enqueue(taskitem);
            await queue.WaitForCompletionAsync();

            // "0" turns off the carrier PRI download. Only an OEM-only match, with matchedFound
            // exactly equal to Oem, still flashes.
            if (preferredVer.CompareTo("0") == 0)
            {
                Declaration._logWriter.DebugLog($"From settings, do not download {currentCarrier} PRI.");
                if (matchedFound == MatchedFound.Oem) // oem pri found
                {
                    Declaration._logWriter.DebugLog($"Start download OEM PRI.");
                    await pipeClient.SendMessage(NOTIFY_START_DOWNLOAD);
                    // This download sequence repeats in every OEM-only branch. It enters fastboot
                    // and waits, then queues the device lookup ahead of the flash without waiting,
                    // so the round continues in their completion handlers.
                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashing, null, 3, 3000);
                    queue.Enqueue(taskitem);
                    await queue.WaitForCompletionAsync();

                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetFastbootDevices, null, 30, 3000);
                    queue.Enqueue(taskitem);

                    FastbootFlashInput fastbootFlashInput = new FastbootFlashInput();
                    fastbootFlashInput.getFastbootSN = () => fastbootSn;
                    fastbootFlashInput.firmwareFileList = downloadFiles;
                    // Only this branch sets limitCapriFlash to false. The other flash inputs leave
                    // it at its default.
                    fastbootFlashInput.limitCapriFlash = false;
                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashingFile, fastbootFlashInput, 3, 3000);
                    queue.Enqueue(taskitem);
                    return;
                }
                else
                {
                    // No OEM-only match, so the round ends unless a composition change needs a
                    // reset.
                    switchState = SwitchState.None;

                    if (setUsbcomp)
                    {
                        Declaration._logWriter.DebugLog("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                        switchState = SwitchState.Switched | SwitchState.Rebooting;
                        TaskItem taskitem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null,
                                                        3, 3000);
                        queue.Enqueue(taskitem1);
                    }

                    Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                    return;
                }
            }

            // currentVer comes only from the GetModuleInfo handler. When it is empty, the version
            // policy and carrier matching are skipped, and only an OEM-only flash or a composition
            // reset can follow.
            if (String.IsNullOrEmpty(currentVer))
            {
                Declaration._logWriter.DebugLog($"Cannot get current version. Do nothing.");
                if (matchedFound == MatchedFound.Oem) // oem pri found
                {
                    Declaration._logWriter.DebugLog($"Start download OEM PRI.");
                    await pipeClient.SendMessage(NOTIFY_START_DOWNLOAD);
                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashing, null, 3, 3000);
                    queue.Enqueue(taskitem);
                    await queue.WaitForCompletionAsync();

                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetFastbootDevices, null, 30, 3000);
                    queue.Enqueue(taskitem);

                    FastbootFlashInput fastbootFlashInput = new FastbootFlashInput();
                    fastbootFlashInput.getFastbootSN = () => fastbootSn;
                    fastbootFlashInput.firmwareFileList = downloadFiles;
                    taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashingFile, fastbootFlashInput, 3, 3000);
                    queue.Enqueue(taskitem);
                    return;
                }
                else
                {
                    switchState = SwitchState.None;

                    if (setUsbcomp)
                    {
                        Declaration._logWriter.DebugLog("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                        switchState = SwitchState.Switched | SwitchState.Rebooting;
                        TaskItem taskitem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null,
                                                        3, 3000);
                        queue.Enqueue(taskitem1);
                    }

                    Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                    return;
                }
            }

            // Check if the current version is newer than preferred version
            if (!string.IsNullOrEmpty(preferredVer) && preferredVer.CompareTo("0") != 0)
            {
                // No-downgrade rule, applied when downgrades are not allowed. If the module
                // already holds a newer build (the BuildId format compares currentVer) or a newer
                // carrier PRI (the CarrierPriVer format compares currentCapriVerInModule), and its
                // carrier equals the SIM carrier with no mismatch, the carrier and firmware steps
                // are skipped. Any other version format leaves the upgrade allowed.
                bool skipVersionUpgrade = false;
                if (!allowDowngrade)
                {
                    if ((util.GetVersionFormat(preferredVer) == Declaration.VersionFormat.BuildId && util.VersionCompare(currentVer, preferredVer) > 0)
                        || (util.GetVersionFormat(preferredVer) == Declaration.VersionFormat.CarrierPriVer && util.VersionCompare(currentCapriVerInModule, preferredVer) > 0))
                    {
                        // A culture-aware CompareTo; the module carrier must equal currentCarrier
                        // exactly for the skip.
                        if(currentCarrierInModule.CompareTo(currentCarrier) == 0 && misMatched == false)
                        {
                            Declaration._logWriter.DebugLog("Current version is newer than preferred. Not allow downgrade.");
                            skipVersionUpgrade = true;
                        }
                    }
                }
                if (skipVersionUpgrade)
                {
                    if (matchedFound == MatchedFound.Oem) // oem pri found
                    {
                        Declaration._logWriter.DebugLog($"Start download OEM PRI.");
                        await pipeClient.SendMessage(NOTIFY_START_DOWNLOAD);
                        taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashing, null, 3, 3000);
                        queue.Enqueue(taskitem);
                        await queue.WaitForCompletionAsync();

                        taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetFastbootDevices, null, 30, 3000);
                        queue.Enqueue(taskitem);

                        FastbootFlashInput fastbootFlashInput = new FastbootFlashInput();
                        fastbootFlashInput.getFastbootSN = () => fastbootSn;
                        fastbootFlashInput.firmwareFileList = downloadFiles;
                        taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashingFile, fastbootFlashInput, 3, 3000);
                        queue.Enqueue(taskitem);
                        return;
                    }
                    else
                    {
                        switchState = SwitchState.None;

                        if (setUsbcomp)
                        {
                            Declaration._logWriter.DebugLog("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                            await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                            switchState = SwitchState.Switched | SwitchState.Rebooting;
                            TaskItem taskitem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null,
                                                            3, 3000);
                            queue.Enqueue(taskitem1);
                        }

                        Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                        return;
                    }
                }
            }

            // The slot listing refreshes fw_Slot_Infos and carrier_Slot_Infos just before they are
            // copied into the GetProperCaFw input.
            taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetModuleInfo_QC511, null, 3, 3000);
            queue.Enqueue(taskitem);
            await queue.WaitForCompletionAsync();

            // Carrier and firmware matching sees the live ready state, the model, the versions,
            // the carrier fields, the mismatch flag, both slot lists and every image file.
            Get_Proper_CaFw_Input caFwInput = new Get_Proper_CaFw_Input();
            caFwInput.readyState = m_MbnInterface.GetReadyState();
            caFwInput.modelName = modelNameInModule;
            caFwInput.currentVer = currentVer;
            caFwInput.currentCarrier = currentCarrier;
            caFwInput.currentCarrierInModule = currentCarrierInModule;
            caFwInput.currentCarrierIsNAM = currentCarrierIsNAM;
            caFwInput.currentCapriVerInModule = currentCapriVerInModule;
            caFwInput.misMatched = misMatched;
            caFwInput.fwInfos = fw_Slot_Infos;
            caFwInput.priInfos = carrier_Slot_Infos;
            caFwInput.allFiles = allImageFiles;

            taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetProperCaFw, caFwInput, 3, 3000);
            queue.Enqueue(taskitem);
            await queue.WaitForCompletionAsync();

            // When a carrier PRI already held in the module was chosen, the module is told to
            // prefer it. The carrier is the text between the first and second underscore of the
            // whole stored string; for example, PRI_ATT_InModule gives ATT. It is looked up in
            // carrier_Slot_Infos, and its versions are sent under the keys GetModuleInfo returns.
            if ((matchedFound & MatchedFound.Pri) == MatchedFound.Pri)
            {
                var carrierPri = downloadFiles.Find(s => s.Contains("PRI") && s.Contains("InModule"));
                if (!String.IsNullOrEmpty(carrierPri))
                {
                    var carrier = carrierPri.Split('_')[1];
                    Carrier_Pri_Version? newPri = carrier_Slot_Infos.Find(c => c.carrier_name.CompareTo(carrier) == 0);
                    if (newPri != null)
                    {
                        Dictionary<string, string> inValue = new Dictionary<string, string>()
                        {
                            { "Fw_Ver", $"{newPri?.version}"},
                            { "Carrier_In_Module", $"{newPri?.carrier_name}" },
                            { "CaPri_Ver_In_Module", $"{newPri?.capri_version}" }
                        };

                        TaskItem taskItem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.SetPreferCarrier, inValue, 3, 3000);
                        queue.Enqueue(taskItem1);
                        await queue.WaitForCompletionAsync();
                    }
                    else
                    {
                        Declaration._logWriter.DebugLog($"Cannot get carrier info for {carrier}.");
                    }
                }
            }

            // Flashes when matchedFound is found in Declaration.bothFound at any position other
            // than the first. Otherwise it chooses between a reset and ending the round.
            if (Array.IndexOf(Declaration.bothFound, (int)matchedFound) != -1 && Array.IndexOf(Declaration.bothFound, (int)matchedFound) != 0)
            {
                await pipeClient.SendMessage(NOTIFY_START_DOWNLOAD);

                taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashing, null, 3, 3000);
                queue.Enqueue(taskitem);
                await queue.WaitForCompletionAsync();

                taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.GetFastbootDevices, null, 30, 3000);
                queue.Enqueue(taskitem);

                FastbootFlashInput fastbootFlashInput = new FastbootFlashInput();
                fastbootFlashInput.getFastbootSN = () => fastbootSn;
                fastbootFlashInput.firmwareFileList = downloadFiles;
                taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.FastBootFlashingFile, fastbootFlashInput, 3, 3000);
                queue.Enqueue(taskitem);
                return;
            }
            else
            {
                // As logged, a changed composition needs a module reboot even without a flash.
                if (setUsbcomp)
                {
                    Declaration._logWriter.DebugLog("Need to reboot module since set usb composition.");
                    await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                    switchState = SwitchState.Switched | SwitchState.Rebooting;
                    TaskItem taskitem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null, 3, 3000);
                    queue.Enqueue(taskitem1);
                }
                else if ((matchedFound & (MatchedFound.Pri | MatchedFound.Fw)) == (MatchedFound.Pri | MatchedFound.Fw))
                {
                    // With both Pri and Fw matched but nothing flashed, the images were chosen
                    // from the module itself. The version is the text between the first and second
                    // underscore of the FW entry, and a reset follows only when VersionCompare
                    // finds it differs from currentVer.
                    var carrierFw = downloadFiles.Find(s => s.Contains("FW") && s.Contains("InModule"));
                    if (!String.IsNullOrEmpty(carrierFw))
                    {
                        var fwVer = carrierFw.Split('_')[1];
                        if (util.VersionCompare(fwVer, currentVer) != 0)
                        {
                            Declaration._logWriter.DebugLog($"Need to reboot module since fw version is different.");
                            await pipeClient.SendMessage(NOTIFY_NO_DOWNLOAD_REBOOTING);

                            switchState = SwitchState.Switched | SwitchState.Rebooting;
                            TaskItem taskitem1 = new TaskItem(m_MbnInterface, Declaration.Cmds.ResetModuleByQmi, null, 3, 3000);
                            queue.Enqueue(taskitem1);
                        }
                        else
                        {
                            // Same firmware version, so there is no reboot and the round ends.
                            switchState = SwitchState.None;
                            Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                        }
                    }
                }
                else
                {
                    // Nothing to flash and no reason to reset, so the round ends.
                    switchState = SwitchState.None;
                    Declaration._logWriter.DebugLog("===================================== END =====================================" + Environment.NewLine);
                }
            }
        }
        #endregion

        #region Interface Manager Events
        /// <summary>
        /// Creates an MbnInterfaceManager COM object, takes its IConnectionPointContainer and
        /// returns the connection point for IMbnInterfaceManagerEvents. The manager sink attaches
        /// there for arrival and removal callbacks.
        /// </summary>
        MbnApi.IConnectionPoint GetMbnInterfaceManagerEventsConnectionPoint()
        {
            MbnApi.IConnectionPointContainer connectionPointContainer = new MbnApi.MbnInterfaceManager() as MbnApi.IConnectionPointContainer;
            Guid iid = typeof(MbnApi.IMbnInterfaceManagerEvents).GUID;
            MbnApi.IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref iid, out connectionPoint);

            return connectionPoint;
        }
        #endregion
        #region Interface Events
        /// <summary>
        /// Same lookup for IMbnInterfaceEvents, the source of the ready-state and home-provider
        /// callbacks. Each call creates its own manager object.
        /// </summary>
        MbnApi.IConnectionPoint GetMbnInterfaceEventsConnectionPoint()
        {
            MbnApi.IConnectionPointContainer connectionPointContainer = new MbnApi.MbnInterfaceManager() as MbnApi.IConnectionPointContainer;
            Guid iid = typeof(MbnApi.IMbnInterfaceEvents).GUID;
            MbnApi.IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref iid, out connectionPoint);

            return connectionPoint;
        }
        #endregion

        #region Interface Manager event process methods
        /// <summary>
        /// Arrival only marks that the next ready-state event belongs to a new interface. The work
        /// happens in ProcessOnReadyStateChange once the state is usable.
        /// </summary>
        void ProcessOnInterfaceArrival(MbnApi.IMbnInterface newInterface)
        {
            Declaration._logWriter.DebugLog("ProcessOnInterfaceArrival " +
                "switchState: " + switchState +
            ", state: " + newInterface.GetReadyState());
            getOnArrival = true;
            getOnRemoval = false;
        }

        /// <summary>
        /// The state is kept while a flash or reset is pending (Switched | Rebooting), when a
        /// composition was set, or when the low byte of matchedFound equals exactly Pri | Fw;
        /// otherwise the round is abandoned. The interface reference is dropped in every case.
        /// </summary>
        void ProcessOnInterfaceRemoval(MbnApi.IMbnInterface oldInterface)
        {
            Declaration._logWriter.DebugLog("ProcessOnInterfaceRemoval");

            if (((int)matchedFound & 0xFF) != (int)(MatchedFound.Pri | MatchedFound.Fw) && !setUsbcomp && switchState != (SwitchState.Switched | SwitchState.Rebooting))
            {
                switchState = SwitchState.None;
            }
            getOnRemoval = true;
            getOnArrival = false;
            m_MbnInterface = null;
        }
        #endregion
        #region Interface event process methods
        /// <summary>
        /// Only refreshes m_MbnInterface; no state changes.
        /// </summary>
        void ProcessOnHomeProviderAvailable(MbnApi.IMbnInterface intface)
        {
            Declaration._logWriter.DebugLog("ProcessOnHomeProviderAvailable " +
                   "switchState: " + switchState +
            ", state: " + intface.GetReadyState());
            m_MbnInterface = intface;
        }
        /// <summary>
        /// Main trigger after boot, plug-in or reboot. It logs the state, ignores events during
        /// Switching and filters out states where nothing can be done. It then probes the module
        /// mode and, for MBIM with the notifier running, queues CheckQmiAtReady. Which follow-up
        /// the probe triggers depends on switchState when it completes.
        /// </summary>
        void ProcessOnReadyStateChange(MbnApi.IMbnInterface intface)
        {
            Declaration._logWriter.DebugLog("ProcessOnReadyStateChange " +
                    "switchState: " + switchState +
            ", state: " + intface.GetReadyState());

            MbnApi.MBN_READY_STATE state = intface.GetReadyState();

            switch (state)
            {
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_BAD_SIM:
                    Declaration._logWriter.DebugLog("The SIM is invalid (PIN Unblock Key retrials have exceeded the limit).");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_DEVICE_BLOCKED:
                    Declaration._logWriter.DebugLog("The device is blocked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_DEVICE_LOCKED:
                    Declaration._logWriter.DebugLog("The device is locked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE:
                    Declaration._logWriter.DebugLog("General device failure.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_INITIALIZED:
                    Declaration._logWriter.DebugLog("The card and stack is powered up and ready to be used for mobile broadband operations.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_NOT_ACTIVATED:
                    Declaration._logWriter.DebugLog("The subscription is not activated.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF:
                    Declaration._logWriter.DebugLog("The mobile broadband device state is off.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED:
                    Declaration._logWriter.DebugLog("The SIM is not inserted.");
                    break;
            }

            // ImageSwitching holds Switching for its whole round, so events raised by the commands
            // it sends cannot start a second round.
            if (switchState == SwitchState.Switching)
            {
                Declaration._logWriter.DebugLog("It is switching now. ignore this event.");
                return;
            }

            // Just after arrival, failure and off states wait for a later event. Any other state,
            // SIM-not-inserted included, clears the arrival flag and continues.
            if (getOnArrival)
            {
                if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE)
                {
                    Declaration._logWriter.DebugLog("Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    return;
                }
                else if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF)
                {
                    Declaration._logWriter.DebugLog("MBIM device is off. Do nothing.");
                    return;
                }

                getOnArrival = false;
                getOnRemoval = false;
            }
            else
            {
                // Without a pending arrival, a missing SIM is ignored as well as failure and off.
                if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED)
                {
                    Declaration._logWriter.DebugLog("SIM plug out. Do nothing.");
                    return;
                }
                else if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE)
                {
                    Declaration._logWriter.DebugLog("Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    return;
                }
                else if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF)
                {
                    Declaration._logWriter.DebugLog("MBIM device is off. Do nothing.");
                    return;
                }
            }

            // An exception while probing the module is logged, leaving the state unchanged.
            try
            {
                object objInterface;
                // The mode is taken from the interface that raised the event, and that interface
                // becomes the target of the probe.
                ModuleMode moduleMode = util.GetModuleMode(out objInterface, intface);
                if (moduleMode == ModuleMode.NoModule)
                {
                    Declaration._logWriter.DebugLog("No EM8695 interfaces.");
                    return;
                }
                else if (moduleMode == ModuleMode.Mbim)
                {
                    m_MbnInterface = intface;

                    if (util.LaunchNotifier(notifierName, notifierPath, "ProcessOnReadyStateChange"))
                    {
                        // The module is back after a flash or reset. With no OEM step pending, the
                        // notifier gets Rebooted and the state becomes Switched | Rebooted, so the
                        // probe runs the final check. With the OEM step pending, the state stays
                        // and the probe runs OemGpsModeSwitching.
                        if (switchState == (SwitchState.Switched | SwitchState.Rebooting))
                        {
                            if ((matchedFound & MatchedFound.Oem) != MatchedFound.Oem) // oem pri not found
                            {
                                // The message goes out on its own thread, so this event callback
                                // continues without waiting for the pipe.
                                new Thread(async () => {
                                    await pipeClient.SendMessage(NOTIFY_REBOOTED);
                                }).Start();

                                switchState = (SwitchState.Switched | SwitchState.Rebooted);
                            }
                        }
                        else if (switchState == SwitchState.None)
                        {
                            // Idle becomes Checking so that the probe's success starts
                            // ImageSwitching. Other states, such as Checking, keep their value,
                            // and the probe is queued again.
                            switchState = SwitchState.Checking;
                        }

                        taskitem = new TaskItem(m_MbnInterface, Declaration.Cmds.CheckQmiAtReady, null,
                                                    20, 3000);
                        queue.Enqueue(taskitem);
                    }
                }
            }
            catch (Exception ex)
            {
                Declaration._logWriter.ExceptionLog(ex.Message);
            }
        }
        #endregion

        #region Register and DeRegister For Notifications
        /// <summary>
        /// Creates each sink only while its field is null, so the calls from the constructor and
        /// OnStart register once. An exception is logged through ParseExceptionCode and the method
        /// returns normally, and a sink still null is tried again on the next call.
        /// </summary>
        private void RegisterForNotifications()
        {
            Declaration._logWriter.DebugLog("Register for IMBN");
            try
            {
                // Register for the IMbnInterfaceManagerEvents
                if (m_InterfaceManagerEventsSink == null)
                {
                    // create an event delegates
                    m_OnInterfaceArrivalEventDelegate = new OnInterfaceArrivalHandler(ProcessOnInterfaceArrival);
                    m_OnInterfaceRemovalEventDelegate = new OnInterfaceRemovalHandler(ProcessOnInterfaceRemoval);

                    // create connection point sink using the delegates
                    m_InterfaceManagerEventsSink = new InterfaceManagerEventsSink(
                            m_OnInterfaceArrivalEventDelegate,
                            m_OnInterfaceRemovalEventDelegate,
                            GetMbnInterfaceManagerEventsConnectionPoint());
                }
                // Register for the IMbnInterfaceEvents
                if (m_InterfaceEventsSink == null)
                {
                    m_OnReadyStateChangeEventDelegate = new OnReadyStateChangeHandler(ProcessOnReadyStateChange);
                    m_OnHomeProviderAvailableEventDelegate = new OnHomeProviderAvailableHandler(ProcessOnHomeProviderAvailable);

                    // create connection point sink using the delegates
                    m_InterfaceEventsSink = new InterfaceEventsSink(
                            m_OnReadyStateChangeEventDelegate,
                            m_OnHomeProviderAvailableEventDelegate,
                            GetMbnInterfaceEventsConnectionPoint());
                }
            }
            catch (Exception exp)
            {
                Declaration._logWriter.ErrorLog(ParseExceptionCode(exp));
            }

        }
        /// <summary>
        /// Disposes both sinks and nulls their fields so that the next RegisterForNotifications
        /// creates new ones. A failure is logged, and a sink whose Dispose throws keeps its field.
        /// </summary>
        private void DeRegisterForNotifications()
        {
            try
            {
                // De-Register for the IMbnInterfaceManager Events
                Declaration._logWriter.DebugLog("De-Register for IMbnInterfaceManagerEvents");
                if (m_InterfaceManagerEventsSink != null)
                {
                    m_InterfaceManagerEventsSink.Dispose();
                    m_InterfaceManagerEventsSink = null;
                }
                if (m_InterfaceEventsSink != null)
                {
                    m_InterfaceEventsSink.Dispose();
                    m_InterfaceEventsSink = null;
                }
            }
            catch (Exception exp)
            {
                Declaration._logWriter.ErrorLog(ParseExceptionCode(exp));
            }
        }
        #endregion


        #region Other
        /// <summary>
        /// Turns known HRESULTs from the MBN API into readable text. HResult is a signed int, so
        /// 0x80040154 appears as 0x80040154 − 2^32 = -2147221164. An unknown code returns the full
        /// exception text.
        /// </summary>
        private string ParseExceptionCode(Exception error)
        {
            string strError = "";
            switch (error.HResult)
            {
                case -2147221164:   // 80040154 - Class not registered, this might be because of WwanSvc is not supported on particular SKU
                    strError += "\"Class not registered, this might be because of WwanSvc is not supported on particular SKU\", error code: 0x80040154";
                    break;

                case -2147024875:   // 80070015 - The device is not ready.
                    strError += "\"The device is not ready\", error code: 0x80070015";
                    break;

                case -2147024841:   // 80070037 - This device is not connected to this computer.
                    strError += " \"The specified mobile broadband device is no longer available\", error code: 0x80070037";
                    break;

                case -2147023834:   // 80070426 - It occurs when wwansvc is not in running state.
                    strError += "\"The service has not been started\", error code: 0x80070426";
                    strError += "\nPlease start the wwansvc before continuing with sample.";
                    break;

                case -2147023728:   // 80070490 - It occurs when try to open connections with invalid profile id
                    strError += "\"The given mobile broadband interface or subscriber ID is not present\", error code: 0x80070490";
                    strError += "\nPlease plug in required mobile broadband device before continuing with sample.";
                    break;

                case -2147023690:   // 800704B6 - ERROR_DB_CORRUPT: The network connection profile is corrupted.
                    strError += "\"The network connection profile is corrupted\", error code: 0x800704b6";
                    break;
                default:
                    strError += "Unexpected exception occured: " + error.ToString();
                    break;
            }
            return strError;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when one exists, then lets ServiceBase release its
            // own resources.
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #endregion
    }
}
