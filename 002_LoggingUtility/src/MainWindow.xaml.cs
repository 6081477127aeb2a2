/*
 * Builds a diagnostics ZIP package from a WPF window. The user picks an output path, a start date
 * and up to three log groups. The create handler saves these choices as settings, locks the form
 * and queues startLogCollection on the thread pool. That pool thread calls the Gen* steps one by
 * one: each step starts its own thread, gathers files, registry dumps, WMI data, command output or
 * event logs into temp files, hands them to Util.ZipFiles, and then signals the shared
 * AutoResetEvent the pool thread waits on before starting the next step. Steps append progress and
 * errors to the shared _vs list, which the last step writes into its own log before zipping it,
 * and CommandCompleted goes back to the UI thread to restore the controls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LoggingUtility.Utility;
using System.Management;
using System.Management.Automation;
using System.Linq;
using System.Security;
using ModemTools.Shared;

namespace LoggingUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables Declaration
        // windows messages and flags
        public const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// MF_BYPOSITION makes InsertMenu treat its position argument as a zero-based index rather
        /// than a command ID. MF_SEPARATOR inserts a divider line whose text is ignored.
        /// _AboutSysMenuID is the command ID that the inserted About item sends back in the wParam
        /// of WM_SYSCOMMAND, and WndProc compares against it.
        /// </summary>
        public const int MF_BYPOSITION = 0x0400;
        public const int MF_SEPARATOR = 0x0800;
        public const int _AboutSysMenuID = 1000;

        // WinAPIs
        [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        /// <summary>
        /// GetSystemMenu with bRevert false returns the handle of this window's own copy of the
        /// system menu, so it can be changed. InsertMenu adds an item before the given position in
        /// that menu.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool InsertMenu(IntPtr hMenu, Int32 wPosition, Int32 wFlags, Int32 wIDNewItem, string lpNewItem);

        /// <summary>
        /// Run log shared by every step. BtnCreateLog_Click clears it and writes a header, the
        /// collection steps append their Collecting lines, OnProgress lines, item counts and
        /// exception text, and GenSwiDiagUtilEngineLog writes it out last. Because
        /// startLogCollection waits for each step's thread before starting the next, the steps
        /// append to it one after another.
        /// </summary>
        private List<string> _vs = new List<string>();
        /// <summary>
        /// Step hand-off between startLogCollection and the step threads. Each Gen* method returns
        /// at once after starting a thread, and that thread calls Set when done, both on success
        /// and in its catch block. The event starts unsignalled and resets itself after each
        /// released WaitOne, so exactly one Set lets exactly one waiting step through. A step
        /// thread that ended without calling Set would leave the pool thread waiting for good.
        /// </summary>
        private readonly AutoResetEvent _threadHandle = new AutoResetEvent(false);
        /// <summary>
        /// Created fresh for each run in BtnCreateLog_Click and cancelled by Cancel. Its token goes
        /// to the pool thread, which checks it only between steps, so a step that is already
        /// running always finishes first.
        /// </summary>
        private CancellationTokenSource _cts;

        // APPLOG   - SwiApps logs, SwiApps Config
        // DRVLOG   - DriverSettings, SetupApi
        // SYSLOG   - IpConfig, MobileBroadBand, MSInfo32, ProcessList, EventSysLog, EventAppLog, EventWWanSvcLog,
        //            Minidump, WER, WdfLog, GNSS, TCPIP Settings
        private const byte APPLOG = 0x01;
        /// <summary>
        /// Bit flags combined into logCtrl, one per check box; startLogCollection tests each bit to
        /// decide which group of steps runs. Checking Application and System gives 0x01 | 0x04 =
        /// 0x05, which the run header in _vs shows as "Filter = 0x05".
        /// </summary>
        private const byte DRVLOG = 0x02;
        private const byte SYSLOG = 0x04;
        #endregion

        /// <summary>
        /// Sets up the initial form state. The date filter defaults to three days ago, and the
        /// path, check boxes and Create button come from the saved user settings. When no path has
        /// been saved yet, a default file name is built from WMI data.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;

            // The start date that every date-filtered step compares file write times and event
            // times against; by default it is now minus three days.
            dpDate.SelectedDate = DateTime.Now.AddDays(-3);

            // With no saved path, a default is derived from WMI: Manufacturer, Model, the OS
            // Caption and a bitness tag are joined with underscores under the Documents folder.
            // For example, Manufacturer Maker, Model M1, Caption Windows 10 Pro and SystemType
            // x64-based PC give Maker_M1_Windows 10 Pro_x64.zip.
            if (string.IsNullOrEmpty(Properties.Settings.Default.LOGPATH))
            {
                string Manufacturer = string.Empty;
                string Model = string.Empty;
                string OperatingSystem = string.Empty;
                string SystemType = string.Empty;

                var computerSysSearcher = new ManagementObjectSearcher("SELECT Manufacturer, Model, SystemType FROM Win32_ComputerSystem");
                var computerSysCollection = computerSysSearcher.Get();
                foreach (var computerSys in computerSysCollection)
                {
                    foreach (var property in ((ManagementObject)computerSys).Properties)
                    {
                        // Properties are matched by exact, case-sensitive name. Any value read
                        // here must be non-null, because ToString is called on it directly.
                        if (property.Name.CompareTo("Manufacturer") == 0) { Manufacturer = property.Value.ToString(); }
                        else if (property.Name.CompareTo("Model") == 0) { Model = property.Value.ToString(); }
                        else if (property.Name.CompareTo("SystemType") == 0)
                        {
                            // Only a SystemType beginning with x64 is tagged x64; every other
                            // value becomes x86.
                            if (property.Value.ToString().StartsWith("x64")) { SystemType = "x64"; }
                            else { SystemType = "x86"; }
                        }
                    }
                }

                // Only Caption is requested, so the default name carries the OS product name but
                // no version or build number. If the query returned several rows, the last one
                // would win.
                var osSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
                var osCollection = osSearcher.Get();
                foreach (var os in osCollection)
                {
                    foreach (var property in ((ManagementObject)os).Properties)
                    {
                        if (property.Name.CompareTo("Caption") == 0) { OperatingSystem = property.Value.ToString(); }
                    }
                }

                // Environment.SpecialFolder.Personal resolves to the user's Documents folder.
                // BtnCreateLog_Click and BtnBrowse_Click use the same folder as their fallback
                // when the typed folder is missing and no path has been saved.
                txtPath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Manufacturer + "_" + Model + "_" + OperatingSystem + "_" + SystemType + ".zip");
            }
            else
            {
                // A path saved by an earlier run or an earlier browse is shown unchanged.
                txtPath.Text = Properties.Settings.Default.LOGPATH;
            }
            // The three group selections are restored from the settings that BtnCreateLog_Click
            // saved on the last run.
            chkApp.IsChecked = Properties.Settings.Default.CHKAPP;
            chkDrv.IsChecked = Properties.Settings.Default.CHKDRV;
            chkSys.IsChecked = Properties.Settings.Default.CHKSYS;

            // Create is enabled here only when at least one group is checked and a path is
            // present. ChkBox_Checked and ChkBox_Unchecked keep the same rule afterwards.
            if ((chkApp.IsChecked == true) || (chkDrv.IsChecked == true) || (chkSys.IsChecked == true))
            {
                if (!string.IsNullOrEmpty(txtPath.Text))
                { btnCreateLog.IsEnabled = true; }
            }
        }

        #region About Dialog
        /// <summary>
        /// The system menu is changed on Loaded rather than in the constructor, because the Win32
        /// handle that Handle returns only exists once the window's source has been created.
        /// </summary>
        public void MainWindow_Loaded(object sender, RoutedEventArgs e)
        { addAboutInSystemMenu(); }

        /// <summary>
        /// Returns the window's HWND through WindowInteropHelper. Before the window's source
        /// exists, this is IntPtr.Zero.
        /// </summary>
        public IntPtr Handle
        { get { return new WindowInteropHelper(this).Handle; } }

        /// <summary>
        /// Inserts a separator at position 5 and then an About item at position 6 of the system
        /// menu, so About sits directly below the separator. It then hooks WndProc into the
        /// window's message processing so the new command can be caught.
        /// </summary>
        private void addAboutInSystemMenu()
        {
            IntPtr hSysMenu = GetSystemMenu(Handle, false);
            InsertMenu(hSysMenu, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
            InsertMenu(hSysMenu, 6, MF_BYPOSITION, _AboutSysMenuID, "About");
            HwndSource.FromHwnd(Handle).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Message hook for the HwndSource. Only WM_SYSCOMMAND carrying the About item's ID is
        /// consumed: it opens AboutDialog modally and sets handled, so WPF does nothing further
        /// with that message. Every other message, including the standard system commands such as
        /// move and close, passes through untouched.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && wParam.ToInt32() == _AboutSysMenuID)
            {
                AboutDialog aboutDialog = new AboutDialog();
                aboutDialog.ShowDialog();
                handled = true;
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Buttons
        /// <summary>
        /// Selects all three log groups and turns on Create. Cancel stays off because no run is in
        /// progress.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            chkApp.IsChecked = true;
            chkDrv.IsChecked = true;
            chkSys.IsChecked = true;
            btnCreateLog.IsEnabled = true;
            btnCancel.IsEnabled = false;
        }

        /// <summary>
        /// Clears every group; with nothing selected there is nothing to collect, so Create is
        /// turned off as well.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            chkApp.IsChecked = false;
            chkDrv.IsChecked = false;
            chkSys.IsChecked = false;
            btnCreateLog.IsEnabled = false;
            btnCancel.IsEnabled = false;
        }

        /// <summary>
        /// Ends a run, whether it finished or was cancelled, and is called from the pool thread.
        /// The work is posted to the UI thread at Send priority, so it is not held behind
        /// lower-priority work. It restores every control that BtnCreateLog_Click disabled and
        /// switches Cancel back off.
        /// </summary>
        private void CommandCompleted(string status, bool popup)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                tbStatus.Text = status;
                grpBox.IsEnabled = true;
                btnSelectAll.IsEnabled = true;
                btnClearAll.IsEnabled = true;
                txtPath.IsEnabled = true;
                btnBrowse.IsEnabled = true;
                dpDate.IsEnabled = true;
                btnCreateLog.IsEnabled = true;
                btnCancel.IsEnabled = false;

                // Only the success path passes popup true. The prompt reads the file name from
                // txtPath, which BtnCreateLog_Click set to the final package path. Answering Yes
                // opens the containing folder through the shell with Process.Start on the
                // directory path.
                if (popup)
                {
                    string zipName = Path.GetFileName(txtPath.Text);

                    string text = "Log file generated successfully." + Environment.NewLine + Environment.NewLine
                                    + "Do you want to open the folder containing the log file package \"" + zipName + "\"?";
                    string caption = "JalleTro Logging Utility";

                    if (MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    {
                        Process.Start(Path.GetDirectoryName(txtPath.Text));
                    }
                }
            }));
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Validates the output path, saves the user's choices, locks the form and queues the
        /// collection run on the thread pool; the actual collecting happens in startLogCollection.
        /// </summary>
        private void BtnCreateLog_Click(object sender, RoutedEventArgs e)
        {
            Util.SplitFilePath(txtPath.Text, out string path, out string zipName);
            // When Util.DoesPathExist rejects the typed folder, the package goes to the folder of
            // the last saved path, or to Documents when none has been saved. The typed file name
            // is kept either way.
            if (!Util.DoesPathExist(path))
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.LOGPATH))
                { path = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
                else
                { path = Path.GetDirectoryName(Properties.Settings.Default.LOGPATH); }
            }

            // An empty name becomes MyLog.zip, and a name that Util.IsZipFile rejects gets .zip
            // appended, so run1 becomes run1.zip.
            if (string.IsNullOrEmpty(zipName))
            { zipName = "MyLog.zip"; }
            else if (!Util.IsZipFile(zipName))
            { zipName = zipName + ".zip"; }

            // txtPath is rewritten with the normalised path, so the user sees the exact file that
            // will be written and CommandCompleted later reads it. Answering No to the overwrite
            // prompt returns before any setting or control is touched.
            txtPath.Text = Path.Combine(path, zipName);
            if (File.Exists(txtPath.Text))
            {
                string text = zipName + " already exists." + Environment.NewLine + "Do you want to replace it?";
                string caption = "Confirm Overwrite";
                if (MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                { return; }
            }

            // Settings are saved before the run starts, so the path and group choices persist even
            // if the run is cancelled. IsChecked.Value needs each box to have a non-null check
            // state.
            Properties.Settings.Default.LOGPATH = txtPath.Text;
            Properties.Settings.Default.CHKAPP = chkApp.IsChecked.Value;
            Properties.Settings.Default.CHKDRV = chkDrv.IsChecked.Value;
            Properties.Settings.Default.CHKSYS = chkSys.IsChecked.Value;
            Properties.Settings.Default.Save();

            // Every control that could change the path, date or groups is disabled for the whole
            // run, and only CommandCompleted restores them. Cancel is the one control left
            // enabled.
            grpBox.IsEnabled = false;
            btnSelectAll.IsEnabled = false;
            btnClearAll.IsEnabled = false;
            txtPath.IsEnabled = false;
            btnBrowse.IsEnabled = false;
            dpDate.IsEnabled = false;
            btnCreateLog.IsEnabled = false;
            btnCancel.IsEnabled = true;

            // logCtrl starts at zero and gains one bit per checked box; GetValueOrDefault treats
            // an indeterminate box as unchecked. With only Driver checked it is 0x02, so
            // startLogCollection runs just the DRVLOG steps plus the two closing steps that always
            // run.
            byte logCtrl = new byte();
            if (chkApp.IsChecked.GetValueOrDefault())
            { logCtrl |= APPLOG; }
            if (chkDrv.IsChecked.GetValueOrDefault())
            { logCtrl |= DRVLOG; }
            if (chkSys.IsChecked.GetValueOrDefault())
            { logCtrl |= SYSLOG; }

            // Delete file after browsing, BEFORE execution, in case new file generation is crashed (then the log will not be deleted as program execution failed). 
            File.Delete(txtPath.Text);

            // The filter date is read here, before the 1970 lower bound below is applied to the
            // picker. A cleared picker sets no date limit, so the filter starts at that bound.
            DateTime dateTime = dpDate.SelectedDate ?? new DateTime(1970, 1, 1);
            try
            {
                // Dates before 1970 are raised to 1970 on the picker itself. The header written to
                // _vs, after a blank first line, shows the package path, logCtrl as two hex digits
                // and the picker date after this adjustment.
                if (dpDate.SelectedDate < new DateTime(1970, 1, 1)) { dpDate.SelectedDate = new DateTime(1970, 1, 1); }
                // _vs is emptied first, so the run log in the package holds only this run.
                _vs.Clear();
                _vs.Add(string.Empty);
                _vs.Add(string.Format("Creating package {0}, Filter = 0x{1}, Time = {2}", txtPath.Text, logCtrl.ToString("X2"), dpDate.SelectedDate));

                // The token travels as the work item's state object and is unboxed inside the
                // callback. The callback is given the path and name computed above rather than
                // reading txtPath, so the pool thread never touches a UI control for its inputs.
                _cts = new CancellationTokenSource();
                ThreadPool.QueueUserWorkItem(o =>
                {
                    var token = (CancellationToken)o;
                    Thread.Sleep(10);
                    startLogCollection(logCtrl, dateTime, Path.Combine(path, zipName), token);
                }, _cts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the pool thread and drives the whole run in a fixed order: the APPLOG steps,
        /// then DRVLOG, then SYSLOG for whichever bits are set, followed by the .NET registry dump
        /// and the engine log. Each step is started, then WaitOne blocks until that step's thread
        /// signals _threadHandle, so no two steps write to the archive at the same time. The token
        /// is checked before every step. On cancellation, CommandCompleted reports it without the
        /// popup, the remaining steps are skipped, and the package keeps whatever the earlier steps
        /// added.
        /// </summary>
        private void startLogCollection(byte logCtrl, DateTime dateTime, string zipPath, CancellationToken token)
        {
            #region APPLOG Collecting, including SwiApps logs and SwiApps Config
            // Bit test on logCtrl: with 0x05, (0x05 & 0x01) == 0x01, so this group runs, while the
            // DRVLOG test (0x05 & 0x02) gives 0 and that group is skipped.
            if ((logCtrl & APPLOG) == APPLOG)
            {
                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenSwiAppsLog(dateTime, zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenSwiAppsConfigLog(zipPath);
                _threadHandle.WaitOne();
            }
            #endregion

            #region DRVLOG Collecting, including DriverSettings, SetupApi
            if ((logCtrl & DRVLOG) == DRVLOG)
            {
                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenDriverSettingsLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenSetupApiLog(dateTime, zipPath);
                _threadHandle.WaitOne();
            }
            #endregion

            #region SYSLOG Collecting, including IpConfig, MobileBroadBand, MSInfo32, ProcessList, Event Logs, Minidump, WER, WdfLog, GNSS, TCPIP Settings
            if ((logCtrl & SYSLOG) == SYSLOG)
            {
                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenIpConfigLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenMobileBroadBandLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenMsInfo32Log(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenProcessListLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenSysEventLog(dateTime, zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenMiniDumpLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenWERLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenWDFLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenGnssLog(zipPath);
                _threadHandle.WaitOne();

                if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
                GenTcpIpSettingsLog(zipPath);
                _threadHandle.WaitOne();
            }
            #endregion

            // These last two steps sit outside every flag test, so every package that is not
            // cancelled gets the .NET setup registry dump and the engine log.
            if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
            GenDotNetInfoLog(zipPath);
            _threadHandle.WaitOne();

            if (token.IsCancellationRequested) { CommandCompleted("Logging cancelled.", false); return; }
            // The engine log runs last because it writes _vs, which by this point holds every
            // earlier step's progress and error lines.
            GenSwiDiagUtilEngineLog(zipPath);
            _threadHandle.WaitOne();

            // Reached only when no cancellation was seen. Failures caught inside step threads
            // still end here with the success message, and their details are in the run log.
            CommandCompleted("Log file generated successfully.", true);
        }

        /// <summary>
        /// Writes a system summary to SwiDiagUtilEngine.log in the temp folder. It records a
        /// timestamp, the OS caption, version and architecture, the runtime version, file version
        /// details of this program's assembly, and whether the process runs as an administrator. It
        /// then adds every non-null property of several WMI classes, each under its own heading
        /// line. The run log _vs is written to the same path, and the file is zipped under
        /// Diagnostics Utility Engine and then deleted.
        /// </summary>
        private void GenSwiDiagUtilEngineLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "SwiDiagUtilEngine.log");
            _vs.Add("Collecting for Diagnostics Utility Engine");
            new Thread(() =>
            {
                try
                {
                    // A file left over from an earlier run is removed first; File.Delete does
                    // nothing when the file is absent.
                    File.Delete(logPath);

                    var vs = new List<string>();
                    // The status text is posted to the UI thread because this is a worker thread.
                    // SystemIdle priority lets the dispatcher show it once its other pending work
                    // is done.
                    Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => { tbStatus.Text = "SwiDiagUtilEngine log generating..."; }));
                    Thread.Sleep(10);

                    DateTime dateTime = DateTime.Now;
                    Console.WriteLine(dateTime.ToString() + Environment.NewLine);
                    vs.Add(dateTime.ToString() + Environment.NewLine);

                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                    foreach (var os in searcher.Get())
                    {
                        // WMI property names are matched regardless of case, so caption finds the
                        // Caption property.
                        string caption = (string)os.GetPropertyValue("caption");
                        string version = (string)os.GetPropertyValue("version");
                        string arch = (string)os.GetPropertyValue("OSArchitecture");
                        Console.WriteLine(caption + " " + version + " " + arch);
                        vs.Add(caption + " " + version + " " + arch);
                    }

                    Console.WriteLine(".NET version used: " + Environment.Version);
                    Console.WriteLine(string.Empty);
                    vs.Add(".NET version used: " + Environment.Version + Environment.NewLine);

                    // Assembly.Location is the path of the loaded program file, and
                    // FileVersionInfo reads its version resource.
                    string assemblyName = GetType().Assembly.Location;
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(assemblyName);
                    Console.WriteLine("File: " + assemblyName);
                    Console.WriteLine("InternalName: " + info.InternalName);
                    Console.WriteLine("OriginalFilename: " + info.OriginalFilename);
                    Console.WriteLine("FileVersion: " + info.FileVersion);
                    Console.WriteLine("FileDescription: " + info.FileDescription);
                    Console.WriteLine("Product: " + info.ProductName);
                    Console.WriteLine("ProductVersion: " + info.ProductVersion);
                    Console.WriteLine("Debug: " + info.IsDebug);
                    Console.WriteLine("Patched: " + info.IsPatched);
                    Console.WriteLine("PreRelease: " + info.IsPreRelease);
                    Console.WriteLine("PrivateBuild: " + info.IsPrivateBuild);
                    Console.WriteLine("SpecialBuild: " + info.IsSpecialBuild);
                    Console.WriteLine("Language: " + info.Language);
                    Console.WriteLine(string.Empty);
                    vs.Add("File: " + assemblyName);
                    vs.Add("InternalName: " + info.InternalName);
                    vs.Add("OriginalFilename: " + info.OriginalFilename);
                    vs.Add("FileVersion: " + info.FileVersion);
                    vs.Add("FileDescription: " + info.FileDescription);
                    vs.Add("Product: " + info.ProductName);
                    vs.Add("ProductVersion: " + info.ProductVersion);
                    vs.Add("Debug: " + info.IsDebug);
                    vs.Add("Patched: " + info.IsPatched);
                    vs.Add("PreRelease: " + info.IsPreRelease);
                    vs.Add("PrivateBuild: " + info.IsPrivateBuild);
                    vs.Add("SpecialBuild: " + info.IsSpecialBuild);
                    vs.Add("Language: " + info.Language);
                    vs.Add(string.Empty);

                    // The Administrator role test reflects the current token. In a non-elevated
                    // session of an administrator account it is false, so the line records whether
                    // the process is actually elevated.
                    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        Console.WriteLine("Run with elevated privilege");
                        vs.Add("Run with elevated privilege");
                    }
                    else
                    {
                        Console.WriteLine("Run with non-elevated privilege");
                        vs.Add("Run with non-elevated privilege");
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Computer System ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Computer System ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            // Null properties are skipped, and the rest are written as Name: Value
                            // using each value's ToString. Array-valued properties therefore show
                            // their type name rather than their elements.
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Processor ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Processor ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Computer System ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Computer System ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Baseboard ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Baseboard ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Operating System ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Operating System ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Network Adapter Configuration ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Network Adapter Configuration ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    Console.WriteLine(string.Empty);
                    Console.WriteLine("--- Logical Disk(s) ---");
                    vs.Add(string.Empty);
                    vs.Add("--- Logical Disk(s) ---");
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
                    foreach (var y in searcher.Get())
                    {
                        foreach (var property in ((ManagementObject)y).Properties)
                        {
                            if (property.Value != null)
                            {
                                Console.WriteLine(String.Format("{0}: {1}", property.Name, property.Value));
                                vs.Add(String.Format("{0}: {1}", property.Name, property.Value));
                            }
                        }
                    }

                    Thread.Sleep(10);
                    // The system details are written first, before this step's own progress lines
                    // are added to _vs.
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing SwiDiagUtilEngine log to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing SwiDiagUtilEngine log to ZIP..."; }));
                    // These two _vs entries are added before _vs is written, so the run log
                    // written by this step ends with its own progress and count.
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\Diagnostics Utility Engine");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    Util.WriteLog(logPath, _vs);
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    // Only this single temp file goes into the archive, under the folder name
                    // Diagnostics Utility Engine. It is deleted after zipping, and Set releases
                    // startLogCollection to finish the run.
                    Util.ZipFiles(logPaths, zipPath, "Diagnostics Utility Engine");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    // On failure the run log is still written to the temp path before signalling,
                    // so startLogCollection can go on to CommandCompleted.
                    Util.WriteLog(logPath, _vs);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Dumps the HKLM NET Framework Setup key and all its subkeys with TraverseRegistry into
        /// Dot NET Info.reg.txt in the temp folder. The file is then zipped under Dot NET Info and
        /// deleted.
        /// </summary>
        private void GenDotNetInfoLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "Dot NET Info.reg.txt");
            _vs.Add("Collecting for Dot NET Info");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);
                    List<string> vs = new List<string>();
                    Console.WriteLine(string.Empty);
                    vs.Add(string.Empty);
                    Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => { tbStatus.Text = "Dot NET registry info generating..."; }));
                    Thread.Sleep(10);

                    // On a 64-bit OS the 64-bit registry view is opened explicitly, so a 32-bit
                    // process reads the native key instead of the redirected one. OpenSubKey
                    // returns null when the key is absent; TraverseRegistry then fails on
                    // key.Name, and the step ends in its catch block.
                    RegistryKey nfRK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ?
                       RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup");
                    TraverseRegistry(nfRK, ref vs);
                    Thread.Sleep(10);
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing Dot NET registry info to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing Dot NET registry info to ZIP..."; }));
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\Dot NET Info");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "Dot NET Info");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Collects the application log files written since dateTime from two folders: Logs under
        /// common application data, and Logs\sys under the user's roaming application data. Each
        /// matching file is zipped on its own under SwiApps. After each folder a count line goes to
        /// _vs, and a missing folder gives a count of 0.
        /// </summary>
        private void GenSwiAppsLog(DateTime dateTime, string zipPath)
        {
            string swiServiceFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\JalleTro\OPPT\Logs";
            string winLoggerFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\JalleTro\OPPT\Logs\sys";

            Console.WriteLine(string.Empty);
            _vs.Add("Collecting for SwiApps");
            new Thread(() =>
            {
                try
                {
                    DirectoryInfo folder = new DirectoryInfo(swiServiceFolderPath);
                    int collected = 0;
                    if (folder.Exists)
                    {
                        FileInfo[] files = folder.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            // A file last written exactly at the start date counts as new. With
                            // the default date three days back, a file last written four days ago
                            // is skipped.
                            if (file.LastWriteTime >= dateTime)
                            {
                                Console.WriteLine(file.FullName);
                                collected++;
                                _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\SwiApps");

                                List<string> logPaths = new List<string>();
                                logPaths.Add(file.FullName);
                                Util.ZipFiles(logPaths, zipPath, "SwiApps");
                                // file is declared by foreach, so each lambda captures its own
                                // copy. The status therefore names the file just zipped, even if
                                // the dispatcher runs the lambda later.
                                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                                Thread.Sleep(100);
                            }
                        }
                    }
                    _vs.Add(String.Format("{0} items collected from {1}", collected, swiServiceFolderPath));

                    collected = 0;
                    folder = new DirectoryInfo(winLoggerFolderPath);
                    if (folder.Exists)
                    {
                        FileInfo[] files = folder.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            if (file.LastWriteTime >= dateTime)
                            {
                                Console.WriteLine(file.FullName);
                                collected++;
                                _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\SwiApps");

                                List<string> logPaths = new List<string>();
                                logPaths.Add(file.FullName);
                                Util.ZipFiles(logPaths, zipPath, "SwiApps");
                                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                                Thread.Sleep(100);
                            }
                        }
                    }
                    _vs.Add(String.Format("{0} items collected from {1}", collected, winLoggerFolderPath));

                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        private void GenSwiAppsConfigLog(string zipPath)
        {
            // Dumps a fixed vendor key under Wow6432Node, where HKLM\SOFTWARE keys of 32-bit
            // programs sit in the 64-bit view. The dump goes to a temp text file, which is zipped
            // under SwiApps Config and then deleted.
            string logPath = Path.Combine(Path.GetTempPath(), "HKLM_JalleTro_Wow6432.reg.txt");
            _vs.Add("Collecting for SwiApps Config");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);
                    List<string> vs = new List<string>();
                    Console.WriteLine(string.Empty);
                    vs.Add(string.Empty);
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Swi apps registry info generating..."; }));
                    Thread.Sleep(10);

                    RegistryKey nfRK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ?
                       RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Wow6432Node\JalleTro Inc");
                    TraverseRegistry(nfRK, ref vs);
                    Thread.Sleep(10);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing Swi apps registry info to file..."; }));
                    // The dump is written to the temp file only after the whole tree has been read
                    // into vs.
                    Util.WriteLog(logPath, vs);
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing Swi apps registry info to ZIP..."; }));
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\SwiApps Config");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "SwiApps Config");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Dumps the registry key of every service whose name starts with sw in any letter case,
        /// one temp file per service named after its key, such as SWx.reg.txt. All of these files
        /// are zipped together under Driver Settings, then deleted, and their number is logged.
        /// </summary>
        private void GenDriverSettingsLog(string zipPath)
        {
            string logPath = string.Empty;
            _vs.Add("Collecting for Driver Settings");
            new Thread(() =>
            {
                try
                {
                    List<string> vs = new List<string>();
                    Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => { tbStatus.Text = "Driver settings log generating..."; }));
                    Thread.Sleep(10);

                    RegistryKey nfRK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ?
                       RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                    List<string> logPaths = new List<string>();
                    // If the Services key cannot be opened, nfRK is null, GetSubKeyNames throws,
                    // and the step ends in its catch block.
                    foreach (string subKeyName in nfRK.GetSubKeyNames())
                    {
                        // ToLower makes the prefix test case-insensitive, so both SWx and swy
                        // match, while a name that only contains sw further in does not.
                        if (subKeyName.ToLower().StartsWith("sw"))
                        {
                            Console.WriteLine(string.Empty);
                            // vs is reused for each service, so it is cleared per key and each
                            // file holds only that service's subtree.
                            vs.Clear();
                            vs.Add(string.Empty);
                            // logPath is an outer variable reassigned for each service. The status
                            // lambda uses subKeyName instead, which is a fresh variable on each
                            // iteration.
                            logPath = Path.Combine(Path.GetTempPath(), subKeyName + ".reg.txt");
                            logPaths.Add(logPath);
                            using (var serviceKey = nfRK.OpenSubKey(subKeyName))
                            {
                                TraverseRegistry(serviceKey, ref vs);
                            }
                            Thread.Sleep(10);

                            _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\Driver Settings");
                            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing " + subKeyName + " registry info to file..."; }));
                            Util.WriteLog(logPath, vs);
                            Thread.Sleep(50);
                        }
                    }
                    nfRK.Close();

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing driver settings log to ZIP..."; }));
                    // All service files are passed to Util.ZipFiles in one call. With no matching
                    // service the list is empty, and the count line reports 0 items.
                    Util.ZipFiles(logPaths, zipPath, "Driver Settings");
                    foreach (var path in logPaths)
                    {
                        File.Delete(path);
                    }
                    _vs.Add(String.Format("{0} items collected from {1}", logPaths.Count, Path.GetTempPath()));

                    Thread.Sleep(10);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Collects the setupapi device installation logs written since dateTime from the fixed
        /// folder C:\WINDOWS\inf. Each matching file is zipped on its own under SetupApi, and the
        /// count is logged.
        /// </summary>
        private void GenSetupApiLog(DateTime dateTime, string zipPath)
        {
            Console.WriteLine(string.Empty);
            _vs.Add("Collecting for SetupApi");
            string folderPath = "C:\\WINDOWS\\inf";
            new Thread(() =>
            {
                try
                {
                    int collected = 0;
                    DirectoryInfo folder = new DirectoryInfo(folderPath);
                    if (folder.Exists)
                    {
                        FileInfo[] files = folder.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            // Both tests must hold. StartsWith is case-sensitive, so only names
                            // beginning with lowercase setupapi match, such as setupapi.dev.log.
                            if (file.LastWriteTime >= dateTime && file.Name.StartsWith("setupapi"))
                            {
                                Console.WriteLine(file.FullName);
                                collected++;
                                // FileInfo formats as the path it was created with, which here is
                                // the full path from GetFiles. This entry therefore has the same
                                // shape as the other steps' OnProgress lines.
                                _vs.Add(String.Format("OnProgress - from {0} to {1}\\SetupApi", file, zipPath));

                                List<string> logPaths = new List<string>();
                                logPaths.Add(file.FullName);
                                Util.ZipFiles(logPaths, zipPath, "SetupApi");
                                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                                Thread.Sleep(50);
                            }
                        }
                    }
                    _vs.Add(String.Format("{0} items collected from {1}", collected, folderPath));
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Runs ipconfig /all through Util.executeCmd and writes the returned lines to IPConfig.txt
        /// in the temp folder. The file is then zipped under IPConfig and deleted.
        /// </summary>
        private void GenIpConfigLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "IPConfig.txt");
            _vs.Add("Collecting for IPConfig");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);

                    // Generate IP Configuration
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "IP Config generating..."; }));
                    Thread.Sleep(10);
                    _vs.Add("Executing ipconfig.exe /all");
                    // The command's output comes back as a list of lines, which Util.WriteLog
                    // writes unchanged.
                    List<string> vs = Util.executeCmd("ipconfig", "/all");
                    Thread.Sleep(10);
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing IP Config log to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing IP Config log to ZIP..."; }));
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\IPConfig");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "IPConfig");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Writes every non-null property of each network adapter in root\StandardCimv2
        /// MSFT_NetAdapter that has a non-zero MediaConnectState and a PnP device ID containing the
        /// fixed vendor and product ID in the query. The output goes to MbnInfo.txt, and each
        /// adapter's block ends with a blank line. The file is zipped under MobileBroadband. With
        /// no matching adapter the file holds only the leading blank line.
        /// </summary>
        private void GenMobileBroadBandLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "MbnInfo.txt");
            _vs.Add("Collecting for MobileBroadBand");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);

                    List<string> vs = new List<string>();
                    Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => { tbStatus.Text = "Mobile Broadband info generating..."; }));
                    Thread.Sleep(10);

                    Console.WriteLine(string.Empty);
                    vs.Add(string.Empty);
                    var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT * FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%VID_1199&PID_90E5%'");
                    foreach (var wwanSearcher in searcher.Get())
                    {
                        PropertyDataCollection.PropertyDataEnumerator enumerator = ((ManagementObject)wwanSearcher).Properties.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            PropertyData data = enumerator.Current;
                            if (data.Value != null)
                            {
                                if (data.Name.CompareTo("NetworkAddresses") == 0)
                                {
                                    // NetworkAddresses is a string array. Its first entry is cut
                                    // into two-character pairs joined by dashes, so 001122AABBCC
                                    // becomes 00-11-22-AA-BB-CC. Length / 2 rounds down, so an odd
                                    // trailing character is dropped, and an empty array throws.
                                    string MACstr = string.Join("-", Enumerable.Range(0, ((string[])data.Value)[0].Length / 2).Select(i => ((string[])data.Value)[0].Substring(i * 2, 2)));
                                    Console.WriteLine(data.Name + ": " + MACstr);
                                    vs.Add(data.Name + ": " + MACstr);
                                }
                                else
                                {
                                    Console.WriteLine(String.Format("{0}: {1}", data.Name, data.Value));
                                    vs.Add(String.Format("{0}: {1}", data.Name, data.Value));
                                }
                            }
                        }
                        Console.WriteLine(string.Empty);
                        vs.Add(string.Empty);
                    }
                    Thread.Sleep(10);
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing Mobile Broadband info to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing Mobile Broadband info to ZIP..."; }));
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\MobileBroadband");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "MobileBroadband");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Runs msinfo32.exe with /nfo to write a system information report to MSInfo32.nfo in the
        /// temp folder. The file is zipped under MSInfo32 only if the tool actually created it;
        /// otherwise a 0 item line is logged.
        /// </summary>
        private void GenMsInfo32Log(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "MSInfo32.nfo");
            _vs.Add("Collecting for MSInfo32");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "MSInfo32 generating..."; }));
                    Thread.Sleep(10);

                    _vs.Add("Executing C:\\Windows\\System32\\msinfo32.exe /nfo " + logPath);
                    // The report path is quoted so a temp folder with spaces in its path stays one
                    // argument. The existence check below runs only after Util.executeCmd has
                    // returned.
                    Util.executeCmd(@"C:\Windows\System32\msinfo32.exe", "/nfo \"" + logPath + "\"");
                    Thread.Sleep(10);

                    if (File.Exists(logPath))
                    {
                        _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\MSInfo32");
                        _vs.Add("1 item collected from " + Path.GetTempPath());
                        List<string> logPaths = new List<string>();
                        logPaths.Add(logPath);
                        Util.ZipFiles(logPaths, zipPath, "MSInfo32");

                        File.Delete(logPath);
                        // The status line is posted after zipping and deleting, so it appears
                        // briefly while the step sleeps before signalling.
                        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing MSInfo32 to ZIP..."; }));
                    }
                    else
                    {
                        _vs.Add("0 item collected from " + Path.GetTempPath());
                    }
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Writes a report of every running process to ProcessList.txt in the temp folder, then
        /// zips it under Process List and deletes it. Only per-process error text from this step
        /// reaches _vs.
        /// </summary>
        private void GenProcessListLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "ProcessList.txt");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Process list log generating..."; }));
                    Thread.Sleep(10);

                    List<string> vs = new List<string>();
                    vs.Add("Current Running Processes List");
                    vs.Add(string.Empty);
                    Console.WriteLine("Current Running Processes List");
                    Console.WriteLine(string.Empty);
                    Process[] processlist = Process.GetProcesses();
                    // Each process first gets the full attribute set. If reading it throws, for
                    // example when access to a process is denied, printProcessAttr returns -1 and
                    // is called again for the basic set, which leaves out the main module,
                    // priority, timing and working-set limits. Each Process object is disposed
                    // once its block is done.
                    foreach (Process process in processlist)
                    {
                        // Retry with the basic attributes only if the detailed ones cannot be read
                        if (printProcessAttr(process, true, ref vs) != 0)
                        { printProcessAttr(process, false, ref vs); }
                        // Process holds a native handle once its properties are read, so each one
                        // is released here instead of waiting for the collector.
                        process.Dispose();
                    }
                    Thread.Sleep(10);
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing process list log to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing process list log to ZIP..."; }));
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "Process List");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Appends one block of Label: value lines for a process to vs and echoes it to the
        /// console. It returns 0 on success and -1 when a property read throws, and in that case
        /// the exception message and stack trace go to _vs. Every property is read for the console
        /// first, so a property that fails on that first read does so before any line of this
        /// process reaches vs. The basic and full blocks use different label widths so the values
        /// line up within each block.
        /// </summary>
        private int printProcessAttr(Process process, bool printAll, ref List<string> vs)
        {
            try
            {
                if (printAll)
                {
                    Console.WriteLine("Process Name:                    " + process.ProcessName);
                    Console.WriteLine($"Process ID:                      {process.Id}");
                    Console.WriteLine("Machine Name:                    " + process.MachineName);
                    Console.WriteLine($"Base Priority:                   {process.BasePriority}");
                }
                else
                {
                    Console.WriteLine("Process Name:                " + process.ProcessName);
                    Console.WriteLine($"Process ID:                  {process.Id}");
                    Console.WriteLine("Machine Name:                " + process.MachineName);
                    Console.WriteLine($"Base Priority:               {process.BasePriority}");
                }
                if (printAll)
                {
                    Console.WriteLine($"Priority Boost Enabled:          {process.PriorityBoostEnabled}");
                    Console.WriteLine($"Priority Class:                  {process.PriorityClass}");
                    Console.WriteLine($"Start Time:                      {process.StartTime}");
                    Console.WriteLine($"Total Processor Time:            {process.TotalProcessorTime}");
                    Console.WriteLine($"User Processor Time:             {process.UserProcessorTime}");
                    Console.WriteLine($"Privileged Processor Time:       {process.PrivilegedProcessorTime}");
                    Console.WriteLine($"Max Working Set:                 {process.MaxWorkingSet}");
                    Console.WriteLine($"Min Working Set:                 {process.MinWorkingSet}");
                    Console.WriteLine("Main Module Name:                " + process.MainModule.ModuleName);
                    Console.WriteLine($"Main Module Base Address:        {process.MainModule.BaseAddress}");
                    Console.WriteLine($"Main Module Entry Point Address: {process.MainModule.EntryPointAddress}");
                    Console.WriteLine($"Main Module Memory Size:         {process.MainModule.ModuleMemorySize}");
                    Console.WriteLine("Main Module File Info -");
                    Console.WriteLine("File:             " + process.MainModule.FileVersionInfo.FileName);
                    Console.WriteLine("InternalName:     " + process.MainModule.FileVersionInfo.InternalName);
                    Console.WriteLine("OriginalFilename: " + process.MainModule.FileVersionInfo.OriginalFilename);
                    Console.WriteLine("FileVersion:      " + process.MainModule.FileVersionInfo.FileVersion);
                    Console.WriteLine("FileDescription:  " + process.MainModule.FileVersionInfo.FileDescription);
                    Console.WriteLine("Product:          " + process.MainModule.FileVersionInfo.ProductName);
                    Console.WriteLine("ProductVersion:   " + process.MainModule.FileVersionInfo.ProductVersion);
                    Console.WriteLine($"Debug:            {process.MainModule.FileVersionInfo.IsDebug}");
                    Console.WriteLine($"Patched:          {process.MainModule.FileVersionInfo.IsPatched}");
                    Console.WriteLine($"PreRelease:       {process.MainModule.FileVersionInfo.IsPreRelease}");
                    Console.WriteLine($"PrivateBuild:     {process.MainModule.FileVersionInfo.IsPrivateBuild}");
                    Console.WriteLine($"SpecialBuild:     {process.MainModule.FileVersionInfo.IsSpecialBuild}");
                    Console.WriteLine("Language:         " + process.MainModule.FileVersionInfo.Language);
                }
                // These lines are shared by both modes, so even the basic block includes the
                // window, responsiveness, handle count and memory figures.
                Console.WriteLine($"Main Window Handle:          {process.MainWindowHandle}");
                Console.WriteLine("Main Window Title:           " + process.MainWindowTitle);
                Console.WriteLine($"UI is Responding:            {process.Responding}");
                Console.WriteLine($"Handle Count:                {process.HandleCount}");
                Console.WriteLine($"Working Set:                 {process.WorkingSet64}");
                Console.WriteLine($"Nonpaged System Memory Size: {process.NonpagedSystemMemorySize64}");
                Console.WriteLine($"Paged System Memory Size:    {process.PagedSystemMemorySize64}");
                Console.WriteLine($"Paged Memory Size:           {process.PagedMemorySize64}");
                Console.WriteLine($"Peak Paged Memory Size:      {process.PeakPagedMemorySize64}");
                Console.WriteLine($"Virtual Memory Size:         {process.VirtualMemorySize64}");
                Console.WriteLine($"Peak Virtual Memory Size:    {process.PeakVirtualMemorySize64}");
                Console.WriteLine($"Private Memory Size:         {process.PrivateMemorySize64}");
                Console.WriteLine(string.Empty);
                if (printAll)
                {
                    vs.Add("Process Name:                    " + process.ProcessName);
                    vs.Add($"Process ID:                      {process.Id}");
                    vs.Add("Machine Name:                    " + process.MachineName);
                    vs.Add($"Base Priority:                   {process.BasePriority}");
                }
                else
                {
                    vs.Add("Process Name:                " + process.ProcessName);
                    vs.Add($"Process ID:                  {process.Id}");
                    vs.Add("Machine Name:                " + process.MachineName);
                    vs.Add($"Base Priority:               {process.BasePriority}");
                }
                if (printAll)
                {
                    vs.Add($"Priority Boost Enabled:          {process.PriorityBoostEnabled}");
                    vs.Add($"Priority Class:                  {process.PriorityClass}");
                    vs.Add($"Start Time:                      {process.StartTime}");
                    vs.Add($"Total Processor Time:            {process.TotalProcessorTime}");
                    vs.Add($"User Processor Time:             {process.UserProcessorTime}");
                    vs.Add($"Privileged Processor Time:       {process.PrivilegedProcessorTime}");
                    vs.Add($"Max Working Set:                 {process.MaxWorkingSet}");
                    vs.Add($"Min Working Set:                 {process.MinWorkingSet}");
                    vs.Add("Main Module Name:                " + process.MainModule.ModuleName);
                    vs.Add($"Main Module Base Address:        {process.MainModule.BaseAddress}");
                    vs.Add($"Main Module Entry Point Address: {process.MainModule.EntryPointAddress}");
                    vs.Add($"Main Module Memory Size:         {process.MainModule.ModuleMemorySize}");
                    vs.Add("Main Module File Info -");
                    vs.Add("File:             " + process.MainModule.FileVersionInfo.FileName);
                    vs.Add("InternalName:     " + process.MainModule.FileVersionInfo.InternalName);
                    vs.Add("OriginalFilename: " + process.MainModule.FileVersionInfo.OriginalFilename);
                    vs.Add("FileVersion:      " + process.MainModule.FileVersionInfo.FileVersion);
                    vs.Add("FileDescription:  " + process.MainModule.FileVersionInfo.FileDescription);
                    vs.Add("Product:          " + process.MainModule.FileVersionInfo.ProductName);
                    vs.Add("ProductVersion:   " + process.MainModule.FileVersionInfo.ProductVersion);
                    vs.Add($"Debug:            {process.MainModule.FileVersionInfo.IsDebug}");
                    vs.Add($"Patched:          {process.MainModule.FileVersionInfo.IsPatched}");
                    vs.Add($"PreRelease:       {process.MainModule.FileVersionInfo.IsPreRelease}");
                    vs.Add($"PrivateBuild:     {process.MainModule.FileVersionInfo.IsPrivateBuild}");
                    vs.Add($"SpecialBuild:     {process.MainModule.FileVersionInfo.IsSpecialBuild}");
                    vs.Add("Language:         " + process.MainModule.FileVersionInfo.Language);
                }
                vs.Add($"Main Window Handle:          {process.MainWindowHandle}");
                vs.Add("Main Window Title:           " + process.MainWindowTitle);
                vs.Add($"UI is Responding:            {process.Responding}");
                vs.Add($"Handle Count:                {process.HandleCount}");
                vs.Add($"Working Set:                 {process.WorkingSet64}");
                vs.Add($"Nonpaged System Memory Size: {process.NonpagedSystemMemorySize64}");
                vs.Add($"Paged System Memory Size:    {process.PagedSystemMemorySize64}");
                vs.Add($"Paged Memory Size:           {process.PagedMemorySize64}");
                vs.Add($"Peak Paged Memory Size:      {process.PeakPagedMemorySize64}");
                vs.Add($"Virtual Memory Size:         {process.VirtualMemorySize64}");
                vs.Add($"Peak Virtual Memory Size:    {process.PeakVirtualMemorySize64}");
                vs.Add($"Private Memory Size:         {process.PrivateMemorySize64}");
                vs.Add(string.Empty);
                // A basic-mode failure also returns -1, and the caller does not retry again, so
                // that process gets no block in the report, only error lines in _vs.
                return 0;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                _vs.Add(ex.Message);
                _vs.Add(ex.StackTrace);
                return -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                _vs.Add(ex.Message);
                _vs.Add(ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Writes three event logs, keeping entries since dateTime, into SysEvent.log, AppEvent.log
        /// and WwanSvcEvent.log in the temp folder. System and Application are read through
        /// EventLog. The WWAN-SVC-Events Operational channel is read by running Get-WinEvent in a
        /// PowerShell runspace.
        /// </summary>
        private void GenSysEventLog(DateTime dateTime, string zipPath)
        {
            string sysLogPath = Path.Combine(Path.GetTempPath(), "SysEvent.log");
            string appLogPath = Path.Combine(Path.GetTempPath(), "AppEvent.log");
            string wwanSvcLogPath = Path.Combine(Path.GetTempPath(), "WwanSvcEvent.log");
            _vs.Add("Collecting for System Event Log");
            new Thread(() =>
            {
                try
                {
                    File.Delete(sysLogPath);
                    File.Delete(appLogPath);
                    File.Delete(wwanSvcLogPath);
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "System event log generating..."; }));
                    Thread.Sleep(10);

                    List<string> vs = new List<string>();
                    EventLog log = new EventLog("System");
                    Console.WriteLine("System Event Log");
                    Console.WriteLine(string.Empty);
                    vs.Add("System Event Log");
                    vs.Add(string.Empty);
                    // Each log's entries are enumerated in full and filtered in memory by
                    // TimeGenerated. Each kept entry becomes one tab-separated line with date,
                    // source, category, type, instance ID, user, computer and message.
                    foreach (EventLogEntry entry in log.Entries)
                    {
                        if (entry.TimeGenerated >= dateTime)
                        {
                            Console.WriteLine(String.Format("Date: {0}\tSource: {1}\tCategory: {2}\tType: {3}\tEvent ID: {4}\tUser: {5}\tComputer: {6}\tDescription: {7}",
                                entry.TimeGenerated, entry.Source, entry.Category, entry.EntryType.ToString(), entry.InstanceId, entry.UserName, entry.MachineName, entry.Message));
                            vs.Add(String.Format("Date: {0}\tSource: {1}\tCategory: {2}\tType: {3}\tEvent ID: {4}\tUser: {5}\tComputer: {6}\tDescription: {7}",
                                     entry.TimeGenerated, entry.Source, entry.Category, entry.EntryType.ToString(), entry.InstanceId, entry.UserName, entry.MachineName, entry.Message));
                        }
                    }
                    Util.WriteLog(sysLogPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing system event log to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Application event log generating..."; }));
                    Thread.Sleep(10);

                    vs.Clear();
                    // The System EventLog is disposed and a new one opened for Application; vs,
                    // already cleared, is reused for the second file.
                    log.Dispose();
                    log = new EventLog("Application");
                    Console.WriteLine("Application Event Log");
                    Console.WriteLine(string.Empty);
                    vs.Add("Application Event Log");
                    vs.Add(string.Empty);
                    foreach (EventLogEntry entry in log.Entries)
                    {
                        if (entry.TimeGenerated >= dateTime)
                        {
                            Console.WriteLine(String.Format("Date: {0}\tSource: {1}\tCategory: {2}\tType: {3}\tEvent ID: {4}\tUser: {5}\tComputer: {6}\tDescription: {7}",
                                entry.TimeGenerated, entry.Source, entry.Category, entry.EntryType.ToString(), entry.InstanceId, entry.UserName, entry.MachineName, entry.Message));
                            vs.Add(String.Format("Date: {0}\tSource: {1}\tCategory: {2}\tType: {3}\tEvent ID: {4}\tUser: {5}\tComputer: {6}\tDescription: {7}",
                                     entry.TimeGenerated, entry.Source, entry.Category, entry.EntryType.ToString(), entry.InstanceId, entry.UserName, entry.MachineName, entry.Message));
                        }
                    }
                    Util.WriteLog(appLogPath, vs);
                    log.Dispose();

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing application event log to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "WWAN-SVC-Events log generating..."; }));
                    Thread.Sleep(10);

                    vs.Clear();
                    Console.WriteLine("WWAN-SVC-Events Log");
                    Console.WriteLine(string.Empty);
                    vs.Add("WWAN-SVC-Events Log");
                    vs.Add(string.Empty);
                    // Only apps which set up a PowerShell runspace (using System.Management.Automation.dll) can make use of Get-WinEvent to read Windows event logs
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        // Get-WinEvent returns the channel's events as objects. TimeCreated, Id,
                        // LevelDisplayName and Message are read through PSObject properties, and
                        // TimeCreated is cast to DateTime for the same date test the other two
                        // logs use.
                        powerShell.AddScript("Get-WinEvent -LogName Microsoft-Windows-WWAN-SVC-Events/Operational");
                        Collection<PSObject> PSOutput = powerShell.Invoke();
                        foreach (PSObject ltridge in PSOutput)
                        {
                            if (((DateTime)ltridge.Properties["TimeCreated"].Value) >= dateTime)
                            {
                                Console.WriteLine(string.Format("Date: {0}\tID: {1}\tType: {2}\tDescription: {3}",
                                    ltridge.Properties["TimeCreated"].Value, ltridge.Properties["Id"].Value, ltridge.Properties["LevelDisplayName"].Value, ltridge.Properties["Message"].Value));
                                vs.Add(string.Format("Date: {0}\tID: {1}\tType: {2}\tDescription: {3}",
                                    ltridge.Properties["TimeCreated"].Value, ltridge.Properties["Id"].Value, ltridge.Properties["LevelDisplayName"].Value, ltridge.Properties["Message"].Value));
                            }
                        }
                    }
                    Util.WriteLog(wwanSvcLogPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing WWAN-SVC-Events log to file..."; }));
                    Thread.Sleep(300);

                    // There are three outcomes. If no file exists, a 0 item line is logged and the
                    // step signals early. If all three exist, they are zipped together with three
                    // OnProgress lines. For any other mix, nothing is zipped and the step only
                    // signals.
                    if (!File.Exists(sysLogPath) && !File.Exists(appLogPath) && !File.Exists(wwanSvcLogPath))
                    {
                        Console.WriteLine("No SysEvent.log, AppEvent.log and WwanSvcEvent.log");
                        _vs.Add("0 item collected from " + Path.GetTempPath());
                        _threadHandle.Set();
                        return;
                    }

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing system event log to ZIP..."; }));
                    List<string> logPaths = new List<string>();
                    if (File.Exists(sysLogPath) && File.Exists(appLogPath) && File.Exists(wwanSvcLogPath))
                    {
                        _vs.Add("OnProgress - from " + sysLogPath + " to " + zipPath + "\\System Event Log");
                        _vs.Add("OnProgress - from " + appLogPath + " to " + zipPath + "\\System Event Log");
                        _vs.Add("OnProgress - from " + wwanSvcLogPath + " to " + zipPath + "\\System Event Log");
                        _vs.Add("3 items collected from " + Path.GetTempPath());
                        logPaths.Add(sysLogPath);
                        logPaths.Add(appLogPath);
                        logPaths.Add(wwanSvcLogPath);
                        Util.ZipFiles(logPaths, zipPath, "System Event Log");
                    }
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Zips every file in the Windows Minidump folder, with no date filter, under an archive
        /// folder named after that directory. When the folder is missing, no count line is logged
        /// beyond the Collecting entry.
        /// </summary>
        private void GenMiniDumpLog(string zipPath)
        {
            string miniDumpLogPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Minidump";
            _vs.Add("Collecting for MiniDump");
            new Thread(() =>
            {
                try
                {
                    DirectoryInfo folder = new DirectoryInfo(miniDumpLogPath);
                    if (folder.Exists)
                    {
                        int collected = 0;
                        FileInfo[] files = folder.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            collected++;
                            _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\" + folder.Name);

                            List<string> logPaths = new List<string>();
                            logPaths.Add(file.FullName);
                            Util.ZipFiles(logPaths, zipPath, folder.Name);
                            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                            Thread.Sleep(100);
                        }
                        _vs.Add(string.Format("{0} items collected from {1}", collected, miniDumpLogPath));
                    }
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Walks the Windows Error Reporting folder under common application data two levels deep.
        /// For each top-level folder and each of its subfolders, every file is zipped under
        /// WER\&lt;folder&gt;\&lt;subfolder&gt;, mirroring the layout on disk. No date filter is
        /// applied, and files lying directly in a top-level folder are not taken.
        /// </summary>
        private void GenWERLog(string zipPath)
        {
            string werLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\WER";
            _vs.Add("Collecting for WER");
            new Thread(() =>
            {
                try
                {
                    DirectoryInfo folder = new DirectoryInfo(werLogPath);
                    if (folder.Exists)
                    {
                        int collected = 0;
                        var dirs = folder.GetDirectories();
                        foreach (DirectoryInfo dir in dirs)
                        {
                            // The count restarts for each top-level folder, so one line is logged
                            // per folder. For example, "4 items collected from ...\WER\<folder>"
                            // is logged when that folder's subfolders hold four files in total.
                            collected = 0;
                            var subdirs = dir.GetDirectories();
                            
                            foreach(DirectoryInfo subdir in subdirs)
                            {
                                FileInfo[] files = subdir.GetFiles();
                                foreach (FileInfo file in files)
                                {
                                    collected++;
                                    _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\WER\\" + dir.Name + "\\" + subdir.Name);

                                    List<string> logPaths = new List<string>();
                                    logPaths.Add(file.FullName);
                                    Util.ZipFiles(logPaths, zipPath, @"WER\" + dir.Name + @"\" + subdir.Name);
                                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                                    Thread.Sleep(50);
                                }
                            }

                            _vs.Add(string.Format("{0} items collected from {1}\\{2}", collected, werLogPath, dir.Name));
                        }
                    }
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Zips every file lying directly in the Windows Driver Framework folder under common
        /// application data, with no date filter, under Windows Driver Framework. Subfolders are
        /// not visited.
        /// </summary>
        private void GenWDFLog(string zipPath)
        {
            string wdfPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\WDF";
            _vs.Add("Collecting for Windows Driver Framework Log");
            new Thread(() =>
            {
                try
                {
                    DirectoryInfo folder = new DirectoryInfo(wdfPath);
                    int collected = 0;
                    if (folder.Exists)
                    {
                        FileInfo[] files = folder.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            collected++;
                            _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\Windows Driver Framework");

                            List<string> logPaths = new List<string>();
                            logPaths.Add(file.FullName);
                            Util.ZipFiles(logPaths, zipPath, "Windows Driver Framework");
                            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                            Thread.Sleep(100);
                        }
                    }
                    _vs.Add(string.Format("{0} items collected from {1}", collected, wdfPath));
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Reads the log file path of an ETW autologger session from its registry settings, expands
        /// environment variables in it, and collects every .etl file from that file's folder. Files
        /// are first copied into a WMI folder under temp and zipped from there under WMI, and that
        /// temp folder is removed at the end.
        /// </summary>
        private void GenGnssLog(string zipPath)
        {
            string wmiTempPath = Path.Combine(Path.GetTempPath(), "WMI");
            // The staging folder is created on the calling pool thread before the worker starts,
            // so it exists when the first copy runs.
            if (!Directory.Exists(wmiTempPath))
            { Directory.CreateDirectory(wmiTempPath); }

            _vs.Add("Collecting for WMI GNSS Log");
            new Thread(() =>
            {
                try
                {
                    RegistryKey nfRK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ?
                        RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SYSTEM\CurrentControlSet\Control\WMI\Autologger\QNET");
                    // A missing key leaves nfRK null, and a missing FileName value makes
                    // ExpandEnvironmentVariables throw; either case ends in the catch block. A
                    // value such as %SystemRoot%\x\y.etl expands to a full path whose folder is
                    // then searched.
                    string gnssLogPath = Environment.ExpandEnvironmentVariables((string)nfRK.GetValue("FileName"));
                    if (!string.IsNullOrEmpty(gnssLogPath))
                    {
                        string folderPath = Path.GetDirectoryName(gnssLogPath);
                        // An empty folder part, as with a bare file name, or a folder that does
                        // not exist skips collection without a count line.
                        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                        {
                            DirectoryInfo folder = new DirectoryInfo(folderPath);
                            int collected = 0;
                            if (folder.Exists)
                            {
                                FileInfo[] files = folder.GetFiles();
                                foreach (FileInfo file in files)
                                {
                                    // The test looks for .etl anywhere in the lowercase full path,
                                    // so names such as a.etl.001 match as well as a.etl.
                                    if (file.FullName.ToLower().Contains(".etl"))
                                    {
                                        collected++;
                                        _vs.Add("OnProgress - from " + file.FullName + " to " + zipPath + "\\WMI");

                                        // to avoid "System.IO.FileNotFoundException (425): Could not find file" error, copy the file to tmp folder(first call can find the file, second call cannot).
                                        string filePath = Path.Combine(wmiTempPath, Path.GetFileName(file.FullName));
                                        // Overwrite is allowed, so a copy with the same name left
                                        // in the staging folder does not stop this run.
                                        File.Copy(file.FullName, filePath, true);

                                        List<string> logPaths = new List<string>();
                                        logPaths.Add(filePath);
                                        Util.ZipFiles(logPaths, zipPath, "WMI");
                                        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing " + file.Name + " to ZIP..."; }));
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                            _vs.Add(String.Format("{0} items collected from {1}", collected, folderPath));
                        }
                    }

                    // The staging folder is removed together with all its copies once they have
                    // been zipped.
                    if (Directory.Exists(wmiTempPath))
                    { Directory.Delete(wmiTempPath, true); }
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Dumps the Tcpip service key and all its subkeys to TCPIP.reg.txt in the temp folder,
        /// then zips it under TCPIP Settings and deletes it.
        /// </summary>
        private void GenTcpIpSettingsLog(string zipPath)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "TCPIP.reg.txt");
            _vs.Add("Collecting for TCPIP Settings");
            new Thread(() =>
            {
                try
                {
                    File.Delete(logPath);
                    List<string> vs = new List<string>();
                    Console.WriteLine(string.Empty);
                    vs.Add(string.Empty);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "TCPIP registry info generating..."; }));
                    Thread.Sleep(10);
                    RegistryKey tcpipRK = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ?
                        RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip");
                    TraverseRegistry(tcpipRK, ref vs);
                    Thread.Sleep(10);
                    Util.WriteLog(logPath, vs);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Writing TCPIP registry info to file..."; }));
                    Thread.Sleep(300);

                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { tbStatus.Text = "Compressing TCPIP registry info to ZIP..."; }));
                    _vs.Add("OnProgress - from " + logPath + " to " + zipPath + "\\TCPIP Settings");
                    _vs.Add("1 item collected from " + Path.GetTempPath());
                    List<string> logPaths = new List<string>();
                    logPaths.Add(logPath);
                    Util.ZipFiles(logPaths, zipPath, "TCPIP Settings");

                    File.Delete(logPath);
                    Thread.Sleep(300);
                    _threadHandle.Set();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    _vs.Add(ex.Message);
                    _vs.Add(ex.StackTrace);
                    _threadHandle.Set();
                }
            }).Start();
        }

        /// <summary>
        /// Requests cancellation of the current run. Only BtnCancel_Click calls it, and that button
        /// is enabled only after BtnCreateLog_Click has created _cts in the same UI-thread call.
        /// </summary>
        private void Cancel()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Appends a key and its whole subtree to vs depth-first, in a text form close to a .reg
        /// export. It writes the key path in brackets, then one line per value such as
        /// 'Start'=DWord:'3', then a blank line, then each child key the same way. The default
        /// value has an empty name and shows as ''=, and multi-string or binary values print their
        /// array type name rather than their contents.
        /// </summary>
        private void TraverseRegistry(RegistryKey key, ref List<string> vs)
        {
            Console.WriteLine("[" + key.Name + "]");
            vs.Add("[" + key.Name + "]");
            foreach (string valueName in key.GetValueNames())
            {
                Console.WriteLine(String.Format("'{0}'={1}:'{2}'", valueName, key.GetValueKind(valueName), key.GetValue(valueName)));
                vs.Add(String.Format("'{0}'={1}:'{2}'", valueName, key.GetValueKind(valueName), key.GetValue(valueName)));
            }
            Console.WriteLine(string.Empty);
            vs.Add(string.Empty);
            // A child key that cannot be opened, or whose subtree fails, is reported on the
            // console only and skipped, so the dump goes on with its siblings and adds nothing
            // about the failure to vs.
            foreach (string childkeyName in key.GetSubKeyNames())
            {
                try
                {
                    // Each child key handle is disposed once its subtree has been read, so only
                    // the keys along the current path stay open.
                    using (var childKey = key.OpenSubKey(childkeyName))
                    {
                        TraverseRegistry(childKey, ref vs);
                    }
                }
                catch (SecurityException)
                {
                    Console.WriteLine("Access denied: " + childkeyName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error opening subkey: " + childkeyName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps the start date from lying in the future. The picker is reset to now, and a popup
        /// is shown for 2.5 seconds by a one-shot DispatcherTimer that closes it and stops itself.
        /// Setting SelectedDate raises this handler again, but the new value is no longer later
        /// than the current time, so it does not loop.
        /// </summary>
        private void DpDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (dpDate.SelectedDate > DateTime.Now)
            {
                myPopup.IsOpen = true;
                dpDate.SelectedDate = DateTime.Now;

                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(2.5);
                timer.Start();
                // Attaching Tick after Start still works, because the first tick can only run 2.5
                // seconds later on this same dispatcher thread.
                timer.Tick += (y, i) =>
                {
                    myPopup.IsOpen = false;
                    timer.Stop();
                };
            }
        }

        /// <summary>
        /// One checked box is enough to enable Create, provided a path has been typed.
        /// </summary>
        private void ChkBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtPath.Text))
            {
                btnCreateLog.IsEnabled = true;
            }
            else
            {
                btnCreateLog.IsEnabled = false;
            }
        }

        /// <summary>
        /// Create is disabled when the last checked box is cleared or the path is empty; otherwise
        /// its state is left as it is.
        /// </summary>
        private void ChkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (((chkApp.IsChecked == false) && (chkDrv.IsChecked == false) && (chkSys.IsChecked == false))
                || string.IsNullOrEmpty(txtPath.Text))
            {
                btnCreateLog.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens a save dialog seeded from the typed path. The folder is used if Util.DoesPathExist
        /// accepts it, otherwise the saved path's folder or Documents. The file name gets .zip
        /// appended when Util.IsZipFile rejects it. A confirmed choice is written to txtPath and
        /// saved as LOGPATH at once, before any run.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();

            Util.SplitFilePath(txtPath.Text, out string path, out string zipName);
            if (Util.DoesPathExist(path))
            {
                dialog.InitialDirectory = path;
            }
            else
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.LOGPATH))
                { dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
                else
                { dialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LOGPATH); }
            }

            if (string.IsNullOrEmpty(zipName))
            { dialog.FileName = string.Empty; }
            else if (Util.IsZipFile(zipName))
            { dialog.FileName = zipName; }
            else
            { dialog.FileName = zipName + ".zip"; }

            dialog.Filter = "zip files (*.zip)|*.zip";

            // ShowDialog returns a nullable bool, and only an explicit true, from pressing Save,
            // updates the path. Cancelling or closing the dialog leaves the path and settings
            // unchanged.
            if (dialog.ShowDialog() == true)
            {
                txtPath.Text = dialog.FileName;
                Properties.Settings.Default.LOGPATH = txtPath.Text;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Disables itself and asks the run to stop. The status reads Logging cancelling. until the
        /// pool thread reaches its next check and CommandCompleted posts Logging cancelled.; status
        /// lines from the step still running may replace the text in the meantime.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Cancel!");
            tbStatus.Text = "Logging cancelling.";
            btnCancel.IsEnabled = false;
            Cancel();
        }
        #endregion
    }
}
