/*
 * Drives a mobile broadband module with AT command text from a WPF window, through the Windows
 * Mobile Broadband device services API. On load it finds the module's interface with a WMI adapter
 * query and opens a command session on one device service. The command input is made writable only
 * when the session-open completion reports success. Each command is sent on a thread-pool thread
 * as a zero-padded ASCII buffer; it may be typed, taken from one of six saved quick buttons, or
 * read line by line from a script file. The sending thread then queues a record with the request
 * id and blocks on waitHandle for up to 20 seconds, until ProcessOnQueryCommandComplete fills the
 * head record with the response lines and signals. The exchange is then shown in the window and
 * appended to a per-day log file, and script runs can be paused, resumed and stopped through a
 * reset event and a cancellation token.
 */
using MbnApi;
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AT_Command.Utility;
using CommandQ;
using command = CommandQ.ATCommand;

namespace AT_Command
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Declare

        /// <summary>
        /// Window message sent when an item of the system menu is picked; WndProc compares incoming
        /// messages against it.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x112;
        /// <summary>
        /// InsertMenu flags: MF_BYPOSITION makes the position argument a zero-based index, and
        /// MF_SEPARATOR inserts a separator line instead of a text item.
        /// </summary>
        public const int MF_BYPOSITION = 0x400;
        public const int MF_SEPARATOR = 0x800;
        /// <summary>
        /// Command id given to the About item; WndProc checks the wParam of WM_SYSCOMMAND against
        /// it.
        /// </summary>
        public const int _AboutSysMenuID = 1000;
        /// <summary>
        /// True while a script run is paused; BtnPause_Click reads it to choose between Pause and
        /// Resume.
        /// </summary>
        public bool isPause { get; set; }
        /// <summary>
        /// Created anew by each BtnExecute_Click; its token goes to the script worker as the work
        /// item's state, and Stop cancels it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Status value the completion handlers compare against, where zero means success.
        /// </summary>
        public int MBN_SUCCESS = 0;
        public int MBN_FAIL = -1;
        /// <summary>
        /// Set while a quick-command label is swapped for its edit box; the lost-focus and Enter
        /// handlers commit the edit only while it is set, then clear it.
        /// </summary>
        private bool isEditAtCmd;
        /// <summary>
        /// Gate for the script worker. It starts signaled so a run proceeds at once; Pause resets
        /// it, and the worker then blocks before sending its next line.
        /// </summary>
        private ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Path of the day's log file, set from the log folder on each send or script start and
        /// read when buffered entries are written.
        /// </summary>
        private string _fileName = String.Empty;
        /// <summary>
        /// Buffer of log entries built on the UI thread between a command's echo and its response;
        /// it is copied and cleared each time a response is handled.
        /// </summary>
        private List<string> retStr = new List<string>();

        /// <summary>
        /// Last command whose logged response ended with a line containing OK; a lowercase "a/" in
        /// the input box resends it.
        /// </summary>
        private string repeatCmd = string.Empty;
        /// <summary>
        /// Default log folder under the roaming application data folder; it is created on load and
        /// shown in the log folder box.
        /// </summary>
        private string DEFAULT_LOG_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\DW5826e\Logs\at";
        /// <summary>
        /// Auto-reset, so each Set from the completion handler releases one waiting sender and the
        /// event resets itself.
        /// </summary>
        private AutoResetEvent waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Commands waiting for a completion. The sender enqueues after QueryCommand returns and
        /// dequeues after its wait, and the completion handler fills only the head.
        /// </summary>
        private Queue<command> commands = new Queue<command>();

        #endregion

        #region Variables
        /// <summary>
        /// These fields hold the handler delegates passed to the event sinks for as long as the
        /// window keeps them.
        /// </summary>
        private OnInterfaceArrivalHandler m_OnInterfaceArrivalEventDelegate;
        private OnInterfaceRemovalHandler m_OnInterfaceRemovalEventDelegate;
        private OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionCompleteEventDelegate;
        private OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionCompleteEventDelegate;
        private OnQueryCommandCompleteHandler m_OnQueryCommandCompleteEventDelegate;
        /// <summary>
        /// Created once by RegisterForNotifications and released by DeRegisterForNotifications.
        /// </summary>
        private InterfaceManagerEventsSink m_InterfaceManagerEventsSink;
        private DeviceServicesEventsSink m_DeviceServicesEventsSink;
        /// <summary>
        /// COM managers created on load; the device-services manager yields the context and the
        /// service used for every command.
        /// </summary>
        private MbnApi.IMbnInterfaceManager m_MbnInterfaceManager;
        private IMbnInterface m_MbnInterface;
        private IMbnDeviceServicesManager m_MbnDeviceServicesManager;
        private IMbnDeviceServicesContext m_MbnDeviceServicesContext;
        /// <summary>
        /// The device service that the session and every command go through; it is replaced when a
        /// matching interface arrives.
        /// </summary>
        private IMbnDeviceService m_MbnDeviceService;
        /// <summary>
        /// Receives the request id of the session open on load; it is only logged.
        /// </summary>
        private uint m_RequestId = 0;
        private string m_InterfaceId = string.Empty;

        #endregion

        #region User32API

        /// <summary>
        /// Win32 imports used by addAboutInSystemMenu to add the About item to the window's system
        /// menu.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);

        /// <summary>
        /// Native window handle, read through a new WindowInteropHelper each time. It is non-zero
        /// only once the window's source exists, which holds by the time Loaded fires.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }
        #endregion
        /// <summary>
        /// Returns the deployment version when the app runs as a ClickOnce deployment; otherwise
        /// CurrentDeployment throws and the assembly version is used instead.
        /// </summary>
        Version getRunningVersion()
        {
            try
            {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            catch (Exception e)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public MainWindow()
        {
            // Pause and Stop stay disabled until a script runs, and the six quick-command labels
            // are filled from the saved settings AT1 to AT6.
            InitializeComponent();
            btnPause.IsEnabled = false;
            btnStop.IsEnabled = false;
            // Device setup waits for Loaded, when the window handle needed for the system menu
            // exists.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);

            btnBlock1.Text = Properties.Settings.Default.AT1;
            btnBlock2.Text = Properties.Settings.Default.AT2;
            btnBlock3.Text = Properties.Settings.Default.AT3;
            btnBlock4.Text = Properties.Settings.Default.AT4;
            btnBlock5.Text = Properties.Settings.Default.AT5;
            btnBlock6.Text = Properties.Settings.Default.AT6;
        }
        /// <summary>
        /// Appends one colored run to the result paragraph. Once the paragraph holds more than
        /// 10000 runs it is emptied first, so the view restarts instead of growing; the log file is
        /// not touched here.
        /// </summary>
        private void WriteLog(SolidColorBrush color, string v)
        {
            if (myParagraph.Inlines.Count > 10000)
            {
                myParagraph.Inlines.Clear();
            }
            Run myRun = new Run()
            {
                Text = v,
                Foreground = color
            };
            myParagraph.Inlines.Add(myRun);
        }

        /// <summary>
        /// Commits an edit when the edit box loses focus. The label takes the box text and is shown
        /// again, the text is saved to the matching setting, and focus returns to the command
        /// input. A sender outside btnBox1 to btnBox6 changes nothing but still ends edit mode.
        /// </summary>
        private void BtnBoxLostFocus(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("BtnBoxLostFocus");

            if (isEditAtCmd)
            {
                switch ((sender as TextBox).Name)
                {
                    case "btnBox1":
                        btnBlock1.Text = btnBox1.Text;
                        btnBlock1.Visibility = Visibility.Visible;
                        btnBox1.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT1 = btnBox1.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    case "btnBox2":
                        btnBlock2.Text = btnBox2.Text;
                        btnBlock2.Visibility = Visibility.Visible;
                        btnBox2.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT2 = btnBox2.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    case "btnBox3":
                        btnBlock3.Text = btnBox3.Text;
                        btnBlock3.Visibility = Visibility.Visible;
                        btnBox3.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT3 = btnBox3.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    case "btnBox4":
                        btnBlock4.Text = btnBox4.Text;
                        btnBlock4.Visibility = Visibility.Visible;
                        btnBox4.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT4 = btnBox4.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    case "btnBox5":
                        btnBlock5.Text = btnBox5.Text;
                        btnBlock5.Visibility = Visibility.Visible;
                        btnBox5.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT5 = btnBox5.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    case "btnBox6":
                        btnBlock6.Text = btnBox6.Text;
                        btnBlock6.Visibility = Visibility.Visible;
                        btnBox6.Visibility = Visibility.Hidden;
                        Properties.Settings.Default.AT6 = btnBox6.Text;
                        Properties.Settings.Default.Save();
                        txtSingleCmd.Focus();
                        break;
                    default:
                        break;
                }
                isEditAtCmd = false;
            }
        }
        /// <summary>
        /// Starts editing one quick command from its menu item. The label is hidden and its text
        /// copied into the edit box, which is shown with all text selected and focused;
        /// BtnBoxLostFocus or OnKeyDownHandler commits it.
        /// </summary>
        private void BtnATEdit_Click(object sender, RoutedEventArgs e)
        {
            isEditAtCmd = true;
            switch ((sender as MenuItem).Name)
            {
                case "btnEdit1":
                    btnBlock1.Visibility = Visibility.Hidden;
                    btnBox1.Text = btnBlock1.Text;
                    btnBox1.Visibility = Visibility.Visible;
                    btnBox1.Select(0, btnBox1.Text.Length);
                    btnBox1.Focus();
                    break;
                case "btnEdit2":
                    btnBlock2.Visibility = Visibility.Hidden;
                    btnBox2.Text = btnBlock2.Text;
                    btnBox2.Visibility = Visibility.Visible;
                    btnBox2.Select(0, btnBox2.Text.Length);
                    btnBox2.Focus();
                    break;
                case "btnEdit3":
                    btnBlock3.Visibility = Visibility.Hidden;
                    btnBox3.Text = btnBlock3.Text;
                    btnBox3.Visibility = Visibility.Visible;
                    btnBox3.Select(0, btnBox3.Text.Length);
                    btnBox3.Focus();
                    break;
                case "btnEdit4":
                    btnBlock4.Visibility = Visibility.Hidden;
                    btnBox4.Text = btnBlock4.Text;
                    btnBox4.Visibility = Visibility.Visible;
                    btnBox4.Select(0, btnBox4.Text.Length);
                    btnBox4.Focus();
                    break;
                case "btnEdit5":
                    btnBlock5.Visibility = Visibility.Hidden;
                    btnBox5.Text = btnBlock5.Text;
                    btnBox5.Visibility = Visibility.Visible;
                    btnBox5.Select(0, btnBox5.Text.Length);
                    btnBox5.Focus();
                    break;
                case "btnEdit6":
                    btnBlock6.Visibility = Visibility.Hidden;
                    btnBox6.Text = btnBlock6.Text;
                    btnBox6.Visibility = Visibility.Visible;
                    btnBox6.Select(0, btnBox6.Text.Length);
                    btnBox6.Focus();
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Puts the chosen quick command into the input box and sends it through BtnSend_Click, so
        /// the same prefix and read-only checks apply; an empty or non-AT label sends nothing.
        /// </summary>
        private void BtnAT_Click(object sender, RoutedEventArgs e)
        {
            switch ((sender as Button).Name)
            {
                case "btnAT1":
                    txtSingleCmd.Text = btnBlock1.Text;
                    break;
                case "btnAT2":
                    txtSingleCmd.Text = btnBlock2.Text;
                    break;
                case "btnAT3":
                    txtSingleCmd.Text = btnBlock3.Text;
                    break;
                case "btnAT4":
                    txtSingleCmd.Text = btnBlock4.Text;
                    break;
                case "btnAT5":
                    txtSingleCmd.Text = btnBlock5.Text;
                    break;
                case "btnAT6":
                    txtSingleCmd.Text = btnBlock6.Text;
                    break;
                default:
                    break;
            }
            BtnSend_Click(null, null);
        }

        /// <summary>
        /// Startup sequence: system menu item, log folder, COM managers, event sinks, interface
        /// lookup, then the device service and its command session. The sinks are registered before
        /// the session is opened, so the handler for its completion is already attached.
        /// </summary>
        public void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            addAboutInSystemMenu();

            txtLogFolder.Text = DEFAULT_LOG_DIR;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(DEFAULT_LOG_DIR);

            lblStatus.Content = "Scanning";
            lblStatus.Foreground = Brushes.Blue;

            try
            {
                if (m_MbnInterfaceManager == null)
                {
                    m_MbnInterfaceManager = new MbnInterfaceManager();
                }

                if (m_MbnDeviceServicesManager == null)
                {
                    m_MbnDeviceServicesManager = new MbnDeviceServicesManager();
                }

                RegisterForNotifications(); 

                // Each lookup is skipped when its field is already set, so existing objects are
                // not replaced.
                if (m_MbnInterface == null)
                {
                    m_MbnInterface = GetEM7590Interface();
                }

                // With no matching interface the window switches to the no-module state: browse
                // and script file buttons are off and the command input is read-only.
                if (m_MbnInterface == null)
                {
                    Console.WriteLine("Get no m_MbnInterface.");
                    lblStatus.Content = "No module detected";
                    lblStatus.Foreground = Brushes.Gray;
                    btnBrowse.IsEnabled = false;
                    btnFile.IsEnabled = false;
                    txtSingleCmd.IsReadOnly = true;
                }
                else
                {
                    if (m_MbnDeviceService == null)
                    {
                        m_MbnDeviceServicesContext = m_MbnDeviceServicesManager.GetDeviceServicesContext(m_MbnInterface.InterfaceID);
                        // The service is looked up by a fixed id string, the same one used when an
                        // interface arrives.
                        m_MbnDeviceService = m_MbnDeviceServicesContext.GetDeviceService("{6427015F-579D-48F5-8C54-F43E23248078}");
                    }

                    // The session is opened only when it is not already open, and the open
                    // completes later through ProcessOnOpenCommandSessionComplete. If it was
                    // already open, no open is requested here, so the label keeps "Scanning" until
                    // another event changes it.
                    if (m_MbnDeviceService.IsCommandSessionOpen == 0)
                    {
                        m_MbnDeviceService.OpenCommandSession(out m_RequestId);
                        Console.WriteLine(string.Format("OpenCommandSession: {0}", m_RequestId));
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure during setup, such as the service not running, is logged through
                // ParseExceptionCode and leads to the no-module state.
                Console.WriteLine(ParseExceptionCode(error));

                lblStatus.Content = "No module detected";
                lblStatus.Foreground = Brushes.Gray;
                btnBrowse.IsEnabled = false;
                btnFile.IsEnabled = false;
                txtSingleCmd.IsReadOnly = true;
            }
        }
        /// <summary>
        /// Inserts a separator and an About item by position into the system menu, then hooks
        /// window messages so that a pick of that item reaches WndProc.
        /// </summary>
        private void addAboutInSystemMenu()
        {
            IntPtr hMenu = GetSystemMenu(Handle, false);
            InsertMenu(hMenu, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty); // > Separator line
            InsertMenu(hMenu, 6, MF_BYPOSITION, _AboutSysMenuID, "About");

            HwndSource source = HwndSource.FromHwnd(Handle);
            source.AddHook(WndProc);
        }
        /// <summary>
        /// Shows the version for the About command. It always returns zero and leaves handled
        /// unset, so every message, this one included, still gets its normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == WM_SYSCOMMAND) && ((int)wParam == _AboutSysMenuID))
            {
                MessageBox.Show("Version: " + getRunningVersion()?.ToString(), "MBIMAT", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Creates each event sink once. The interface manager sink gets arrival and removal
        /// handlers, and the device services sink gets session open, session close and query
        /// completion handlers, each with the connection point for its events interface. A failure
        /// is only logged and leaves that sink's field null.
        /// </summary>
        private void RegisterForNotifications()
        {
            try
            {
                if (m_InterfaceManagerEventsSink == null)
                {
                    m_OnInterfaceArrivalEventDelegate = new OnInterfaceArrivalHandler(ProcessOnInterfaceArrival);
                    m_OnInterfaceRemovalEventDelegate = new OnInterfaceRemovalHandler(ProcessOnInterfaceRemoval);

                    m_InterfaceManagerEventsSink = new InterfaceManagerEventsSink(m_OnInterfaceArrivalEventDelegate,
                        m_OnInterfaceRemovalEventDelegate,
                        GetMbnInterfaceManagerEventsConnectionPoint());
                }

                if (m_DeviceServicesEventsSink == null)
                {
                    m_OnOpenCommandSessionCompleteEventDelegate = new OnOpenCommandSessionCompleteHandler(ProcessOnOpenCommandSessionComplete);
                    m_OnCloseCommandSessionCompleteEventDelegate = new OnCloseCommandSessionCompleteHandler(ProcessOnCloseCommandSessionComplete);
                    m_OnQueryCommandCompleteEventDelegate = new OnQueryCommandCompleteHandler(ProcessOnQueryCommandComplete);
                    m_DeviceServicesEventsSink = new DeviceServicesEventsSink(m_OnOpenCommandSessionCompleteEventDelegate,
                        m_OnCloseCommandSessionCompleteEventDelegate,
                        m_OnQueryCommandCompleteEventDelegate,
                        GetMbnDeviceServicesEventsConnectionPoint());
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(ParseExceptionCode(error));
            }
        }

        /// <summary>
        /// Disposes both sinks and clears the fields, so a later RegisterForNotifications builds
        /// new ones.
        /// </summary>
        private void DeRegisterForNotifications()
        {
            try
            {
                if (m_InterfaceManagerEventsSink != null)
                {
                    m_InterfaceManagerEventsSink.Dispose();
                    m_InterfaceManagerEventsSink = null;
                }

                if (m_DeviceServicesEventsSink != null)
                {
                    m_DeviceServicesEventsSink.Dispose();
                    m_DeviceServicesEventsSink = null;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(ParseExceptionCode(error));
            }
        }
        /// <summary>
        /// The dialog's result is not checked; the log folder text is replaced with whatever
        /// SelectedPath holds when it is non-empty.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = txtLogFolder.Text;
            folderBrowserDialog1.ShowDialog();
            if (folderBrowserDialog1.SelectedPath != String.Empty)
                txtLogFolder.Text = folderBrowserDialog1.SelectedPath;
        }

        /// <summary>
        /// Picks the script file for BtnExecute_Click; only .txt files are offered, and the path is
        /// set only when the dialog returns true.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Text documents (.txt)|*.txt";
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                txtFilePath.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Sends one command and logs the exchange. Input must start with "at" or "a/" in any case,
        /// but only the exact lowercase "a/" repeats repeatCmd, so "A/" is sent as typed. The
        /// device call and the wait run on a thread-pool thread, while echo and response are
        /// written on the UI thread.
        /// </summary>
        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            string strCmd = String.Empty;
            if (!(txtSingleCmd.Text.ToString().ToLower().StartsWith("at") || txtSingleCmd.Text.ToString().ToLower().StartsWith("a/")))
            {
                return;
            }
            if (txtSingleCmd.Text.ToString().CompareTo("a/") == 0)
            {
                // The repeat sends the last command that got an OK, not the text typed.
                strCmd = repeatCmd;
            }
            else
            {
                strCmd = txtSingleCmd.Text.ToString();
            }
            Console.WriteLine("strCmd = " + strCmd);
            // "a/" before any command has succeeded leaves repeatCmd empty, so nothing is sent.
            // Nor is anything sent while AT input is off (no module or no command session), which
            // also stops the quick-command buttons that fill the box from code.
            if (string.IsNullOrEmpty(strCmd) || txtSingleCmd.IsReadOnly)
                return;

            // One log file per calendar day in the chosen folder, named "MBIMAT " plus the date in
            // yyyy-MM-dd form and ".txt"; the date is taken when the command is sent.
            _fileName = txtLogFolder.Text + @"\MBIMAT " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";

            ThreadPool.QueueUserWorkItem(t =>
            {
                string strTime;
                // The echo goes through the dispatcher, and strTime is shared with the response
                // callback below, which sets it again before use.
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
                    WriteLog(Brushes.GhostWhite, ">>" + Environment.NewLine + strCmd + Environment.NewLine);
                    txtResult.ScrollToEnd();
                    // The same text, prefixed with a timestamp, is buffered for the log file.
                    retStr.Add("[" + strTime + "] >>" + Environment.NewLine + strCmd + Environment.NewLine);
                }));

                // The command must fit in MaxCommandSize bytes. Its ASCII bytes go to the front of
                // a zeroed buffer of that size, so the device receives the text followed by zero
                // padding; for example "AT" with a size of 8 gives 'A', 'T' and six zero bytes.
                // Characters outside ASCII become '?' under Encoding.ASCII.
                uint m_MaxReadTransferSize = m_MbnDeviceServicesContext.MaxCommandSize;
                Console.WriteLine(string.Format("m_MbnDeviceServicesContext.MaxCommandSize: {0}", m_MbnDeviceServicesContext.MaxCommandSize));
                byte[] queryData = new byte[m_MaxReadTransferSize];
                Array.Clear(queryData, 0, (int)m_MaxReadTransferSize);

                byte[] oidQueryData = Encoding.ASCII.GetBytes(strCmd);
                Array.Copy(oidQueryData, queryData, oidQueryData.Length);

                uint pRequestId = 0;
                // QueryCommand returns a request id, which the completion handler reports back;
                // the record carrying it is enqueued after the call returns.
                m_MbnDeviceService.QueryCommand(1, queryData, out pRequestId);

                command readyCommand = new command();
                readyCommand.cmd = strCmd;
                readyCommand.reqId = pRequestId;
                commands.Enqueue(readyCommand);

                // Blocks this worker for up to 20000 ms. After a timeout the head record is
                // dequeued anyway with its response still unset, and that is shown as "No
                // response".
                waitHandle.WaitOne(20000);
                Console.WriteLine("I am back.");

                command ret = commands.Dequeue();
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    // A null response (timeout) and an empty one (failed status) both log "No
                    // response". Otherwise a stamped "<<" header is followed by one unstamped
                    // entry per response line.
                    if (ret.response == null || ret.response.Count == 0)
                    {
                        strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");

                        WriteLog(Brushes.GhostWhite, "<<" + Environment.NewLine + "No response" + Environment.NewLine);
                        retStr.Add("[" + strTime + "] <<" + Environment.NewLine + "No response" + Environment.NewLine);
                        txtResult.ScrollToEnd();
                    }
                    else
                    {
                        strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");

                        WriteLog(Brushes.GhostWhite, "<<" + Environment.NewLine);
                        retStr.Add("[" + strTime + "] <<" + Environment.NewLine);

                        foreach (var s in ret.response)
                        {
                            WriteLog(Brushes.GhostWhite, s + Environment.NewLine);
                            retStr.Add( s + Environment.NewLine);
                        }

                        // The command becomes repeatable only when the last buffered entry, the
                        // last response line, contains OK; for example, a response ending in
                        // "ERROR" leaves repeatCmd unchanged.
                        if (retStr.Last().Contains("OK"))
                        {
                            repeatCmd = strCmd;
                        }
                        txtResult.ScrollToEnd();
                    }
                    // The buffered entries are handed to a write of the day's file off the UI thread,
                    // and the buffer is cleared here, before the next command adds to it.
                    List<string> entries = new List<string>(retStr);
                    retStr.Clear();
                    Task.Run(async () =>
                    {
                        await WriteFile.WriteFileAsync(_fileName, entries);
                    });
                }));
            });
            // The input is cleared right away on the UI thread while the send is still in flight.
            txtSingleCmd.Text = String.Empty;
            txtSingleCmd.Focus();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            myParagraph.Inlines.Clear();
        }

        /// <summary>
        /// Runs a script file on a thread-pool thread, one line per command, with the same 20000 ms
        /// wait as BtnSend_Click. Unlike single sends, lines are not checked for an AT prefix, so
        /// blank lines are sent too. A line "loop" in any case restarts the file, so such a script
        /// runs until Stop.
        /// </summary>
        private void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            List<string> lines = new List<string>();
            int msTime = 0;
            Console.WriteLine("Execute");
            // No script runs while AT input is off (no module or no command session).
            if (txtSingleCmd.IsReadOnly)
                return;
            _fileName = txtLogFolder.Text + @"\MBIMAT " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            btnExecute.IsEnabled = false;
            btnPause.IsEnabled = true;
            btnStop.IsEnabled = true;
            isPause = false;
            // The interval applies only when the box is checked; an empty or unparsable value
            // leaves 0, so no extra delay follows each command.
            if (chkInterval.IsChecked == true)
            {
                int.TryParse(txtMs.Text, out msTime);
            }
            // The reader is opened on the UI thread and closed by the worker, at the end of the
            // file or on cancellation.
            var file = new StreamReader(txtFilePath.Text);
            string line;

            // cts.Token is passed as the work item's state and unboxed inside the worker.
            cts = new CancellationTokenSource();
            ThreadPool.QueueUserWorkItem(o =>
            {
                var token = (CancellationToken)o;

                while ((line = file.ReadLine()) != null)
                {
                    // The gate sits after the next line is read and before it is sent, so a pause
                    // lets the current command finish and holds back the next one.
                    _pauseEvent.WaitOne();
                    if (token.IsCancellationRequested)
                    {
                        file.Close();
                        return;
                    }
                    if (line.Equals("loop", StringComparison.OrdinalIgnoreCase))
                    {
                        // The stream is rewound and the reader's buffer dropped, so the next line
                        // read is the first.
                        file.BaseStream.Position = 0;
                        file.DiscardBufferedData();
                    }
                    else
                    {
                        // The dispatcher runs the echo later at idle priority, so it gets its own
                        // copy of the line.
                        string sentLine = line;
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                        {
                            string strTime;
                            strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
                            WriteLog(Brushes.Blue, ">>" + Environment.NewLine + sentLine + Environment.NewLine);
                            txtResult.ScrollToEnd();
                            retStr.Add("[" + strTime + "] >>" + Environment.NewLine + sentLine + Environment.NewLine);
                        }));
                        // Same zero-padded ASCII buffer as in BtnSend_Click, with the same size
                        // limit.
                        uint m_MaxReadTransferSize = m_MbnDeviceServicesContext.MaxCommandSize;
                        byte[] queryData = new byte[m_MaxReadTransferSize];
                        Array.Clear(queryData, 0, (int)m_MaxReadTransferSize);

                        byte[] oidQueryData = Encoding.ASCII.GetBytes(line);
                        Array.Copy(oidQueryData, queryData, oidQueryData.Length);
                        // A fixed 50 ms delay precedes every query, on top of the interval that
                        // follows each response; for example, an interval of 200 leaves at least
                        // 250 ms between one response and the next query.
                        Thread.Sleep(50);

                        uint pRequestId = 0;
                        m_MbnDeviceService.QueryCommand(1, queryData, out pRequestId);

                        command readyCommand = new command();
                        readyCommand.cmd = line;
                        readyCommand.reqId = pRequestId;
                        commands.Enqueue(readyCommand);

                        // After a timeout the dequeued record has a null response. The callback
                        // below then logs nothing, and entries already buffered stay in retStr
                        // until a later response writes them.
                        waitHandle.WaitOne(20000);
                        Console.WriteLine("I am back.");

                        command ret = commands.Dequeue();
                        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                        {
                            // Script exchanges are logged with blue echoes and dark red responses,
                            // which sets them apart from single sends in GhostWhite.
                            if (ret != null && ret.response != null)
                            {
                                if (ret.response.Count == 0)
                                {
                                    string strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");

                                    WriteLog(Brushes.DarkRed, "<<" + Environment.NewLine + "No response" + Environment.NewLine);
                                    retStr.Add("[" + strTime + "] <<" + Environment.NewLine + "No response" + Environment.NewLine);
                                    txtResult.ScrollToEnd();
                                }
                                else
                                {
                                    string strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");

                                    WriteLog(Brushes.DarkRed, "<<" + Environment.NewLine);
                                    retStr.Add("[" + strTime + "] <<" + Environment.NewLine);

                                    foreach (var s in ret.response)
                                    {
                                        WriteLog(Brushes.DarkRed, s + Environment.NewLine);
                                        retStr.Add( s + Environment.NewLine);
                                    }
                                    txtResult.ScrollToEnd();
                                }
                                List<string> entries = new List<string>(retStr);
                                retStr.Clear();
                                Task.Run(async () =>
                                {
                                    await WriteFile.WriteFileAsync(_fileName, entries);
                                });
                            }
                        }));

                        Thread.Sleep(msTime);
                    }
                }
                // At the end of the file the reader is closed and the buttons return to the idle
                // state; a cancelled run returns before this, and Stop resets the buttons itself.
                file.Close();
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    btnExecute.IsEnabled = true;
                    btnPause.IsEnabled = false;
                    btnStop.IsEnabled = false;
                }));
            }, cts.Token);
        }
        /// <summary>
        /// Accepts digits only. For example, with "1000" in the box, typing "0" gives 10000 and is
        /// allowed, while typing "1" gives 10001 and is rejected.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
            if (e.Handled) return;
            // Rejects a keystroke if the resulting text would exceed 10000 or is no number (after a
            // paste, which is not checked here), so the interval stays within 0..10000 ms when typed.
            if (!int.TryParse((sender as TextBox).Text + e.Text, out int interval) || interval > 10000)
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Called on the UI thread. The worker blocks at its next gate check, and the button label
        /// changes to Resume.
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();
            isPause = true;
            btnPause.Content = "Resume";
            Console.WriteLine("Thread paused");
        }
        /// <summary>
        /// Opens the gate again, so a blocked worker goes on with the line it has already read.
        /// </summary>
        public void Resume()
        {
            _pauseEvent.Set();
            isPause = false;
            btnPause.Content = "Pause";
            Console.WriteLine("Thread resuming ");
        }
        /// <summary>
        /// Cancellation is checked only after the pause gate, so a paused script is resumed to
        /// see it and stop.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine("Thread Stopped ");
            cts.Cancel();
            Resume();
            btnExecute.IsEnabled = true;
            btnPause.IsEnabled = false;
            btnStop.IsEnabled = false;
        }
        /// <summary>
        /// Toggles between Pause and Resume according to isPause; the switch is queued on the
        /// dispatcher at Send priority.
        /// </summary>
        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(!isPause);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                if (!isPause)
                {
                    Pause();
                }
                else
                {
                    Resume();
                }
            }));
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Stop!");
            Stop();
        }
        /// <summary>
        /// In edit mode, Enter commits the edit the same way BtnBoxLostFocus does and ends edit
        /// mode, and other keys are ignored. Outside edit mode, Enter in the command input sends
        /// it.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (isEditAtCmd)
            {
                if (e.Key == Key.Return)
                {
                    switch ((sender as TextBox).Name)
                    {
                        case "btnBox1":
                            btnBlock1.Text = btnBox1.Text;
                            btnBlock1.Visibility = Visibility.Visible;
                            btnBox1.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT1 = btnBox1.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        case "btnBox2":
                            btnBlock2.Text = btnBox2.Text;
                            btnBlock2.Visibility = Visibility.Visible;
                            btnBox2.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT2 = btnBox2.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        case "btnBox3":
                            btnBlock3.Text = btnBox3.Text;
                            btnBlock3.Visibility = Visibility.Visible;
                            btnBox3.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT3 = btnBox3.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        case "btnBox4":
                            btnBlock4.Text = btnBox4.Text;
                            btnBlock4.Visibility = Visibility.Visible;
                            btnBox4.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT4 = btnBox4.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        case "btnBox5":
                            btnBlock5.Text = btnBox5.Text;
                            btnBlock5.Visibility = Visibility.Visible;
                            btnBox5.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT5 = btnBox5.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        case "btnBox6":
                            btnBlock6.Text = btnBox6.Text;
                            btnBlock6.Visibility = Visibility.Visible;
                            btnBox6.Visibility = Visibility.Hidden;
                            Properties.Settings.Default.AT6 = btnBox6.Text;
                            Properties.Settings.Default.Save();
                            txtSingleCmd.Focus();
                            break;
                        default:
                            break;
                    }
                    isEditAtCmd = false;
                }
            }
            else
            {
                if ((sender as TextBox).Name == "txtSingleCmd" && e.Key == Key.Return)
                {
                    BtnSend_Click(null, null);
                    txtSingleCmd.Focus();
                }
            }
        }

        #region MBIM funtions
        // https://msdn.microsoft.com/en-us/library/windows/desktop/dd865146(v=vs.85).aspx
        private MbnApi.IMbnInterface GetEM7590Interface()
        {
            // Walks the manager's interfaces and asks WMI, per interface, for an adapter with a
            // non-zero MediaConnectState, a PnP id matching the fixed pattern and that interface's
            // GUID; the query text is built by string concatenation.
            MbnApi.IMbnInterface mbnInterfaceToReturn = null;
            try
            {
                IMbnInterface[] interfaceList = m_MbnInterfaceManager.GetInterfaces();
                foreach (IMbnInterface m_MbnInterface in interfaceList)
                {
                    // The first interface that WMI matches to the module's adapter is taken, as on
                    // arrival; null when none matches or the call throws.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT InterfaceDescription FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%VID_1199&PID_90E5%' AND InterfaceGuid = '" + m_MbnInterface.InterfaceID + "'");
                    int result = searcher.Get().Count;
                    if (result > 0)
                        return m_MbnInterface;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            return mbnInterfaceToReturn;
        }

        private IConnectionPoint GetMbnInterfaceManagerEventsConnectionPoint()
        {
            MbnApi.IConnectionPoint connectionPoint = null;
            // Both connection-point helpers cast a manager to IConnectionPointContainer and ask
            // for the point of its events interface by that interface's GUID; the result is handed
            // to the matching sink.
            MbnApi.IConnectionPointContainer connectionPointContainer = m_MbnInterfaceManager as MbnApi.IConnectionPointContainer;
            Guid interfaceId = typeof(MbnApi.IMbnInterfaceManagerEvents).GUID;
            connectionPointContainer.FindConnectionPoint(ref interfaceId, out connectionPoint);
            return connectionPoint;
        }

        private IConnectionPoint GetMbnDeviceServicesEventsConnectionPoint()
        {
            MbnApi.IConnectionPoint connectionPoint = null;
            MbnApi.IConnectionPointContainer connectionPointContainer = m_MbnDeviceServicesManager as MbnApi.IConnectionPointContainer;
            Guid interfaceId = typeof(MbnApi.IMbnDeviceServicesEvents).GUID;
            connectionPointContainer.FindConnectionPoint(ref interfaceId, out connectionPoint);
            return connectionPoint;
        }

        /// <summary>
        /// Runs when the manager reports a new interface. The status turns to Scanning, and only an
        /// interface that passes the same WMI test as at load gets a new context, service and
        /// session open; m_MbnInterface itself is not updated. An interface that fails the test
        /// leaves the label at Scanning.
        /// </summary>
        private void ProcessOnInterfaceArrival(IMbnInterface newInterface)
        {
            Console.WriteLine("ProcessOnInterfaceArrival");
            Console.WriteLine("InterfaceID: " + newInterface.InterfaceID);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                lblStatus.Content = "Scanning";
                lblStatus.Foreground = Brushes.Blue;
            }));

            var uriString = @"root\StandardCimv2";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(uriString, "SELECT InterfaceDescription FROM MSFT_NetAdapter WHERE MediaConnectState != 0 AND PnPDeviceID LIKE '%VID_1199&PID_90E5%' AND InterfaceGuid = '" + newInterface.InterfaceID + "'");

            int result = searcher.Get().Count;
            if(result>0)
            {
                try
                {                  
                    // The fields are replaced, so later commands go to the newly arrived module;
                    // the session result arrives through ProcessOnOpenCommandSessionComplete.
                    m_MbnDeviceServicesContext = m_MbnDeviceServicesManager.GetDeviceServicesContext(newInterface.InterfaceID);
                    m_MbnDeviceService = m_MbnDeviceServicesContext.GetDeviceService("{6427015F-579D-48F5-8C54-F43E23248078}");

                    uint requestId;
                    m_MbnDeviceService.OpenCommandSession(out requestId);
                    Console.WriteLine(string.Format("OpenCommandSession: {0}", requestId));
                }
                catch (Exception error)
                {
                    Console.WriteLine(ParseExceptionCode(error));
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        lblStatus.Content = "No module detected";
                        lblStatus.Foreground = Brushes.Gray;
                        btnBrowse.IsEnabled = false;
                        btnFile.IsEnabled = false;
                        txtSingleCmd.IsReadOnly = true;
                    }));
                }
            }
        }

        /// <summary>
        /// Any removal, whichever interface it concerns, switches the window to the no-module
        /// state; the service fields are kept.
        /// </summary>
        private void ProcessOnInterfaceRemoval(IMbnInterface oldInterface)
        {
            Console.WriteLine("ProcessOnInterfaceRemoval");
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                lblStatus.Content = "No module detected";
                lblStatus.Foreground = Brushes.Gray;
                btnBrowse.IsEnabled = false;
                btnFile.IsEnabled = false;
                txtSingleCmd.IsReadOnly = true;
            }));
        }

        /// <summary>
        /// Only a success status makes the command input writable and enables the browse and script
        /// file controls; any other status shows that AT commands cannot be used.
        /// </summary>
        private void ProcessOnOpenCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Console.WriteLine("ProcessOnOpenCommandSessionComplete");
            Console.WriteLine(string.Format("status: {0}, requestId: {1}", status, requestId));
            if (status == MBN_SUCCESS)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    lblStatus.Content = "Module is detected";
                    lblStatus.Foreground = Brushes.Blue;
                    btnBrowse.IsEnabled = true;
                    btnFile.IsEnabled = true;
                    txtSingleCmd.IsReadOnly = false;
                    txtSingleCmd.Focus();
                }));
            }
            else
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    lblStatus.Content = "Cannot use AT commands";
                    lblStatus.Foreground = Brushes.Gray;
                    btnBrowse.IsEnabled = false;
                    btnFile.IsEnabled = false;
                    txtSingleCmd.IsReadOnly = true;
                }));
            }
        }

        /// <summary>
        /// Only logs the outcome; nothing in the window changes.
        /// </summary>
        private void ProcessOnCloseCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Console.WriteLine("ProcessOnCloseCommandSessionComplete");
            Console.WriteLine(string.Format("status: {0}, requestId: {1}", status, requestId));
        }

        /// <summary>
        /// Completion of a query. Every reply is printed first, then matched against the head of
        /// the queue, parsed into lines and stored on that record, and the waiting sender is
        /// released.
        /// </summary>
        private void ProcessOnQueryCommandComplete(IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId)
        {
            Console.WriteLine("ProcessOnQueryCommandComplete");
            Console.WriteLine(string.Format("responseId: {0}, status: {1}, requestId: {2}", responseId, status, requestId));
            Console.WriteLine(Encoding.ASCII.GetString((byte[])deviceServiceData));

            List<string> ret = new List<string>();
            // A completion is matched only against the oldest queued command. One for another
            // request, e.g. a command whose sender already gave up after its timeout, is dropped.
            // A status other than success sets an empty list, which the sender shows as "No
            // response".
            if (commands.Count == 0 || requestId != commands.Peek().reqId)
                return;
            if (status == MBN_SUCCESS)
            {
                // The reply is split on carriage returns, and each piece has line feeds trimmed
                // from both ends. Parsing stops after the first piece that is exactly OK or ERROR,
                // which is kept. For example, "\r\nabc\r\n\r\nOK\r\n" yields "", "abc", "", "OK",
                // and the empty pieces show as blank log lines.
                string[] ss = Encoding.ASCII.GetString((byte[])deviceServiceData)
                        .Split(new Char[] { '\r' });
                foreach (var s in ss)
                {
                    string z=s.Trim(new Char[] { '\n' });
                    if(z.CompareTo("OK")==0 || z.CompareTo("ERROR")==0)
                    {
                        ret.Add(z);
                        break;
                    }
                    ret.Add(z);
                }
            }
            // The sender dequeues this same entry after WaitOne returns.
            commands.Peek().response = ret;
            waitHandle.Set();
        }

        /// <summary>
        /// Turns a COM failure into a readable message by its HResult. Each case value is the
        /// signed 32-bit form of the hex code in its text, for example 0x80040154 − 2^32 =
        /// −2147221164; any other code gives the full exception text.
        /// </summary>
        private string ParseExceptionCode(Exception error)
        {
            string ret = "";
            switch (error.HResult)
            {
                case -2147221164:
                    ret += "\"Class not registered, this might be because of WwanSvc is not supported on particular SKU\", error code: 0x80040154";
                    break;

                case -2147024875:
                    ret += "\"The device is not ready\", error code: 0x80070015";
                    break;

                case -2147024841:
                    ret += " \"The specified mobile broadband device is no longer available\", error code: 0x80070037";
                    break;

                case -2147023834:
                    ret += "\"The service has not been started\", error code: 0x80070426";
                    ret += "\nPlease start the wwansvc before continuing with sample.";
                    break;

                case -2147023728:
                    ret += "\"The given mobile broadband interface or subscriber ID is not present\", error code: 0x80070490";
                    ret += "\nPlease plug in required mobile broadband device before continuing with sample.";
                    break;

                case -2147023690:
                    ret += "\"The network connection profile is corrupted\", error code: 0x800704b6";
                    break;

                default:
                    ret = ret + "Unexpected exception occured: " + error.ToString();
                    break;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Shows or hides the log group and resizes the window. A work area shorter than 680 gets
        /// an 820 by 550 window with a vertical scroll bar, otherwise 800 by 690; without the log
        /// group the window is 800 by 520.
        /// </summary>
        private void ChkAdvanced_Click(object sender, RoutedEventArgs e)
        {
            if (chkAdvanced.IsChecked == true)
            {
                int nWidth = (int)SystemParameters.WorkArea.Width;
                int nHeight = (int)SystemParameters.WorkArea.Height;
                Console.WriteLine(String.Format("nWidth= {0}, nHeight = {1}", nWidth, nHeight));

                gbLog.Visibility = Visibility.Visible;
                if(nHeight < 680)
                {
                    this.Height = 550;
                    this.Width = 820;
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                }
                else
                {
                    this.Height = 690;
                    this.Width = 800;
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
            }
            else
            {
                gbLog.Visibility = Visibility.Collapsed;
                this.Height = 520;
                this.Width = 800;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // The size just set is used, since ActualWidth and ActualHeight keep the size before
            // the change until layout reruns.
            double width = this.Width;
            double height = this.Height;
            // Centers the window on the work area; for example, a 1920 by 1040 area at the origin
            // and an 800 by 690 window give Left 560 and Top 175.
            this.Left = (SystemParameters.WorkArea.Width - width) / 2 + SystemParameters.WorkArea.Left;
            this.Top = (SystemParameters.WorkArea.Height - height) / 2 + SystemParameters.WorkArea.Top;
        }

    }

}
