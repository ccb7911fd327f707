/*
 * Runs a tray program that watches TCP connections through a TCPMonitor and pops up stacked info
 * panels showing each remote address's traffic zone and price, taken from a PriceAreas list. Main
 * wires hot keys and message callbacks, then ApplicationProcess loads saved state, builds the tray
 * menu and runs a polling loop. That loop refreshes the monitor, pumps Windows messages, drains
 * MessageEnqueue and starts periodic zone-list updates and version checks. Worker threads for
 * address checks, zone downloads and version checks fill shared fields or lists and post a message
 * type, and the registered handler then shows the result from the loop's thread. All state is
 * static; currentForm allows one dialog at a time, and infoPanels with lowLimit track where each
 * panel sits on screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;

namespace StreamSentinel
{
    /// <summary>
    /// Holds all program state in static fields and static methods, so there is one shared state
    /// for the whole process.
    /// </summary>
    class MonitorApp
    {
        #region * Const *
        /// <summary>
        /// Compared with the hours elapsed since settings.lastUpdateCheck in the main loop, so a
        /// version check starts at most once per 168 hours while checkForUpdates is on.
        /// </summary>
        private const int checkUpdateInterval = 168; // 1 week (hours)
        /// <summary>
        /// Console trace layout for connect and disconnect lines: the event label is left-aligned
        /// in 16 characters, the local endpoint in 28, then the remote endpoint follows.
        /// </summary>
        private const string connectionFormatString = "{0, -16}{1, -28}{2}";
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; Windows starts the programs listed there at
        /// sign-in, which ModifyAutorun and IsAutorunSet rely on.
        /// </summary>
        private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Used both as the value name under the Run key and as the name of the single-instance
        /// mutex in InstanceExists.
        /// </summary>
        private const string ValueName = "StreamSentinel";
        #endregion
        #region * Log *
        /// <summary>
        /// Indexed by (int)LogLineType in WriteLog, so these labels must keep the same order and
        /// count as the enum members, or a line gets the wrong label or the lookup goes out of
        /// range.
        /// </summary>
        private static string[] LogLineTypeName = new string[] { "СИСТЕМА", "ОШИБКА", "ИНФО", "МОНИТОР" };
        private enum LogLineType { System, Error, Info, Monitor };
        #endregion
        #region * Pending messages queue *
        /// <summary>
        /// Finished address checks, appended by CheckAddressThread workers and drained by
        /// OnAddressChecked; both sides lock the list object itself, so any new access must take
        /// the same lock.
        /// </summary>
        private static List<CheckAddressResult> checkedAddresses = new List<CheckAddressResult>();
        #endregion
        #region * Fields *
        private static string UpdateCheckUrl = "http://sentinel.updates.example/updateinfo";

        /// <summary>
        /// Kept so SetLogging can set the check mark to the real logging state, including clearing
        /// it when opening the log fails.
        /// </summary>
        private static MenuItem logMenuItem;

        /// <summary>
        /// Opened with FileShare.Read so the log can be opened for viewing while it is being
        /// written; both fields are null whenever logging is off, and WriteLog tests logWriter for
        /// that.
        /// </summary>
        private static FileStream logStream;
        private static StreamWriter logWriter;

        /// <summary>
        /// Cleared only by the Exit menu item; the main loop tests it once per pass, so shutdown
        /// begins after the current pass of sleeps ends.
        /// </summary>
        private static bool continueFlag = true;
        /// <summary>
        /// Shared guard for the zone-list download and the version check: each clears it when
        /// starting, its worker thread sets it back when done, and the main loop starts neither
        /// while it is false.
        /// </summary>
        private static bool noUpdateInProgress = true;

        /// <summary>
        /// Every open InfoPanel in creation order. OnInfoPanelClosed removes panels from it, so
        /// loops that close panels first copy it with ToArray, and the queue limit treats index 0
        /// as the oldest.
        /// </summary>
        private static ArrayList infoPanels = new ArrayList();
        /// <summary>
        /// Current zone list used for every lookup; replaced whole by an XML load or a finished
        /// download, and cleared and reloaded by LoadAll.
        /// </summary>
        private static PriceAreas areas = new PriceAreas();
        /// <summary>
        /// One stacking edge per panel show style, indexed by (int)ShowStyle. For styles 0 and 1 it
        /// is the bottom of the lowest panel, since those stack downward from the top; for 2 and 3
        /// it is the top of the highest panel, since those stack upward from the work area bottom.
        /// </summary>
        private static int[] lowLimit;
        /// <summary>
        /// Primary screen work area as last seen; the main loop compares it with the current one to
        /// move panels when the screen layout changes.
        /// </summary>
        private static Rectangle workarea;
        static NotifyIcon sysIcon = new NotifyIcon();
        private static TCPMonitor monitor;

        /// <summary>
        /// Held in a static field so the named mutex stays referenced for the life of the process
        /// and keeps marking this instance as running.
        /// </summary>
        private static Mutex mutex;

        private static ApplicationSettings settings = new ApplicationSettings();
        /// <summary>
        /// Single dialog slot shared by Properties, the address check, the exclusion list and
        /// About, so only one of them is open at a time; a second request just activates whichever
        /// one is open.
        /// </summary>
        private static Form currentForm = null;
        private static GlobalHotKey hotkeys;
        private static MainWindow mainWindow;
        /// <summary>
        /// Download target for RefreshAreaListThread, kept apart from areas so a failed download
        /// leaves the active list untouched; OnAreaListUpdatedMessage moves it into areas on
        /// success.
        /// </summary>
        private static PriceAreas bufferAreas = null;
        /// <summary>
        /// Non-null while a zone-list download runs and reset only in OnAreaListUpdatedMessage, so
        /// PerformAreasUpdate starts no second download until the previous result has been handled.
        /// </summary>
        private static Thread updateThread = null;
        /// <summary>
        /// Written by the download thread and read by the error branch of OnAreaListUpdatedMessage
        /// after the message arrives.
        /// </summary>
        private static string UpdateErrorMessage = "";

        /* 
         * Refresh Interval Settings 
         */
        private static int minimumInterval = 2;
        /// <summary>
        /// Units are 10 ms sleeps of the main loop. A pass lasts currentInterval sleeps, so 50
        /// gives about 500 ms between monitor refreshes and 2 gives about 20 ms.
        /// </summary>
        private static int maximumInterval = 50;
        private static int currentInterval = maximumInterval;
        /// <summary>
        /// Counts sleeps since the interval was last reset or doubled; at 2000, about 20 s of
        /// sleeping, the interval doubles toward maximumInterval.
        /// </summary>
        private static int IntervalCounter = 0;
        #endregion

        #region * WIN32 api calls *
        /// <summary>
        /// The foreground window is saved and restored around showing a panel, and
        /// SetProcessWorkingSetSize with -1, -1 asks Windows to trim the process working set.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr handle, int command);
        [DllImport("kernel32.dll")]
        static extern uint GetVersion();
        [DllImport("kernel32.dll")]
        public static extern bool SetProcessWorkingSetSize(IntPtr handle, int minimumWorkingSetSize, int maximumWorkingSetSize);
        #endregion
        #region * Tray init *
        /// <summary>
        /// Builds the tray icon and its context menu. Each toggle's check mark starts from
        /// settings, and its handler flips the mark first and then derives the setting from it. For
        /// the items that name the opposite of the stored flag (only preferential connections, only
        /// IP addresses), the mark is the inverse of the flag.
        /// </summary>
        private static void InitTray()
        {
            sysIcon.Icon = Res.Tray;
            MenuItem menuItem;
            ContextMenu menu = new ContextMenu();
            // child
            menuItem = new MenuItem("Показать текущие соединения", new EventHandler(ClickShowConnections));
            menuItem.DefaultItem = true;
            menu.MenuItems.Add(menuItem);
            menuItem = new MenuItem("Зоны агрегации трафика");
            menuItem.MenuItems.Add("Обновить список зон", new EventHandler(ClickUpdate));
            menuItem.MenuItems.Add("Открыть список зон", new EventHandler(ClickShowAreas));
            menuItem.MenuItems.Add("-");
            menuItem.MenuItems.Add("Загрузить из XML таблицы...", new EventHandler(ClickLoadXML));
            menuItem.MenuItems.Add("-");
            menuItem.MenuItems.Add("Сохранить в XML таблицу...", new EventHandler(ClickSaveXML));
            menuItem.MenuItems.Add("Сохранить в CSV таблицу...", new EventHandler(ClickSaveCSV));
            menu.MenuItems.Add(menuItem);
            menu.MenuItems.Add("Проверить адрес...", new EventHandler(ClickCheckDialog));
            menu.MenuItems.Add("-");
            menuItem = new MenuItem("\"Тихий\" режим", new EventHandler(ClickManualMode));
            menuItem.Checked = settings.manualMode;
            menu.MenuItems.Add(menuItem);
            menuItem = new MenuItem("Только льготные подключения", new EventHandler(ClickDisplay));
            menuItem.Checked = !settings.displayAllConnections;
            menu.MenuItems.Add(menuItem);
            menuItem = new MenuItem("Отображать только IP-адреса", new EventHandler(ClickResolve));
            menuItem.Checked = !settings.resolveHosts;
            menu.MenuItems.Add(menuItem);
            menuItem = new MenuItem("Отображать входящие подключения", new EventHandler(ClickShowInbounds));
            menuItem.Checked = settings.displayInboundConnections;
            menu.MenuItems.Add(menuItem);
            menuItem = new MenuItem("Журналирование");
            logMenuItem = new MenuItem("Вести журнал подключений", new EventHandler(ClickLogging));
            // Must run after logMenuItem is created, since SetLogging sets its check mark; it also
            // opens the log file when logging was saved as on.
            SetLogging(settings.logging);
            menuItem.MenuItems.Add(logMenuItem);
            menuItem.MenuItems.Add("Просмотреть журнал", new EventHandler(ClickLoggingOpen));
            menuItem.MenuItems.Add("Отчистить журнал", new EventHandler(ClickLoggingClear));
            menu.MenuItems.Add(menuItem);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Исключаемые адреса...", new EventHandler(ClickExclude));
            menu.MenuItems.Add("Прочие настройки...", new EventHandler(ClickProperties));
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("О программе...", new EventHandler(ClickAbout));
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Выход", new EventHandler(ClickClose));
            sysIcon.ContextMenu = menu;
            // The handler reacts only to the left button.
            sysIcon.MouseClick += new MouseEventHandler(sysIcon_MouseClick);
            sysIcon.Visible = true;
        }

        private static void sysIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) {
                ClickShowConnections(sender, new EventArgs());
            }
        }
            #endregion
        #region * InitHotkeys *
        /// <summary>
        /// Clears first so that calling it again after a settings change does not register keys
        /// twice. Ids 1 and 2 are the cases OnHotKeyPressed switches on, so the two must stay in
        /// step.
        /// </summary>
        private static void InitHotkeys()
        {
            hotkeys.ClearHotkeys();
            if(settings.hotkeyShowConnections) hotkeys.AddHotkey(1, settings.hkShowConnectionsModifiers, settings.hkShowConnectionsKey);
            if (settings.hotkeyCheckAddress) hotkeys.AddHotkey(2, settings.hkCheckAddressModifiers, settings.hkCheckAddressKey);
        }
        #endregion

        #region * Click event handlers *
        /// <summary>
        /// Opens the settings dialog without blocking; changes take effect only in
        /// PropertiesClosed.
        /// </summary>
        private static void ClickProperties(object sender, EventArgs e)
        {
            if (currentForm == null) {
                Properties prop = new Properties();
                prop.Settings = Settings;
                currentForm = prop;
                currentForm.FormClosed += PropertiesClosed;
                currentForm.Show();
            }
            else {
                currentForm.Activate();
            }
        }
        /// <summary>
        /// Applies the dialog only when it closed with OK. The clipboard viewer is registered or
        /// unregistered only if WatchClipboard changed, so an unchanged option does not register it
        /// again; then settings are replaced, hot keys rebuilt and everything saved. The form is
        /// disposed and the slot freed in either case.
        /// </summary>
        private static void PropertiesClosed(object sender, EventArgs e)
        {
            Properties form = (Properties)currentForm;
            if (form.DialogResult == DialogResult.OK) {
                if (Settings.WatchClipboard != form.Settings.WatchClipboard) {
                    if (form.Settings.WatchClipboard) {
                        mainWindow.RegisterClipboardViewer();
                    }
                    else {
                        mainWindow.UnregisterClipboardViewer();    
                    }
                }
                Settings = form.Settings;
                InitHotkeys();
                SaveAll();
            }
            currentForm.Dispose();
            currentForm = null;
        }

        /// <summary>
        /// Shows the address check dialog without blocking, and Activate after Show brings it to
        /// the front.
        /// </summary>
        private static void ClickCheckDialog(object sender, EventArgs e)
        {
            if (currentForm == null) {
                CheckAddressDialog checkAddressDialog = new CheckAddressDialog();
                currentForm = checkAddressDialog;
                currentForm.FormClosed += new FormClosedEventHandler(CheckDialogClosed);
                currentForm.Show();
                currentForm.Activate();
            }
            else {
                currentForm.Activate();
            }
        }

        private static void CheckDialogClosed(object sender, EventArgs e)
        {
            currentForm.Dispose();
            currentForm = null;
        }

        /// <summary>
        /// SetList receives monitor.excludeList itself, and ExcludeWindowClosed saves on every
        /// close without checking the dialog result.
        /// </summary>
        private static void ClickExclude(object sender, EventArgs e)
        {
            if (currentForm == null) {
                ExcludeForm exForm = new ExcludeForm();
                exForm.SetList(monitor.excludeList);
                currentForm = exForm;
                currentForm.FormClosed += ExcludeWindowClosed;
                currentForm.Show();
            }
            else {
                currentForm.Activate();    
            }
        }

        private static void ExcludeWindowClosed(object sender, EventArgs e)
        {
            currentForm.Dispose();
            currentForm = null;
            SaveAll();
        }
        
        private static void ClickAbout(object sender, EventArgs e)
        {
            if (currentForm == null) {
                currentForm = new AboutWindow();
                currentForm.FormClosed += AboutWindowClosed;
                currentForm.Show();
            }
            else {
                currentForm.Activate();
            }
        }

        private static void AboutWindowClosed(object sender, EventArgs e)
        {
            currentForm.Dispose();
            currentForm = null;
        }

        /// <summary>
        /// Shows one panel per active connection, with a connection count, or a single standard
        /// panel when there are none. DisplayConnection may still skip entries: inbound ones when
        /// inbound display is off, and unpriced ones unless all connections are displayed.
        /// </summary>
        private static void ShowConnections()
        {
            /* get list of active outbound streams */
            TcpConnectionInformation[] connections = monitor.GetActiveConnectionList();
            if (connections.Length != 0) {
                /* show info panels */
                foreach (TcpConnectionInformation cInfo in connections) {
                    DisplayConnection(monitor, cInfo, true);
                }
            }
            else {
                ShowPanel("Нет подключений", PanelStyle.Standart);
            }
        }

        private static void ClickShowConnections(object sender, EventArgs e)
        {
            // временно включаем отображение всех соединений
            bool displayAllConnections = settings.displayAllConnections;
            settings.displayAllConnections = true;
            // Closes every panel first so the list replaces what was on screen; the saved flag is
            // restored afterwards so the one-time full view does not change the user's setting.
            CloseAllPanels();
            ShowConnections();
            settings.displayAllConnections = displayAllConnections;
        }

        /// <summary>
        /// Runs on its own thread so launching the associated program does not stall the main loop.
        /// UseShellExecute lets a URL or a file path open in whatever program Windows associates
        /// with it, and any failure is reported in a message box from that thread.
        /// </summary>
        private static void StartBrowser(object address)
        {
            try {
                Process p = new Process();
                p.StartInfo.FileName = address.ToString();
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            catch (Exception exc) {
                MessageBox.Show(String.Format("Ошибка запуска программы: {0}", exc.Message),
                                "Stream Sentinel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Opens the zone-list address from settings in the associated program.
        /// </summary>
        private static void ClickShowAreas(object sender, EventArgs e)
        {
            Thread thread = new Thread(StartBrowser);
            thread.Start(settings.updateUrl);
        }

        /// <summary>
        /// Each toggle flips its own check mark, stores the result in settings, then saves
        /// everything at once.
        /// </summary>
        private static void ClickShowInbounds(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            settings.displayInboundConnections = item.Checked = !item.Checked;
            SaveAll();
        }

        /// <summary>
        /// The menu text means showing only preferential connections, so the stored flag is the
        /// inverse: a checked item gives displayAllConnections = false.
        /// </summary>
        private static void ClickDisplay(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            settings.displayAllConnections = (item.Checked = !item.Checked) ? false : true;
            SaveAll();
        }

        /// <summary>
        /// A checked item means showing IP addresses only, so resolveHosts is stored as the inverse
        /// of the mark.
        /// </summary>
        private static void ClickResolve(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            settings.resolveHosts = (item.Checked = !item.Checked) ? false : true;
            SaveAll();
        }

        /// <summary>
        /// In manual mode OnConnectionCreated shows no panels; the connection list stays reachable
        /// through the menu and the hot key.
        /// </summary>
        private static void ClickManualMode(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            settings.manualMode = item.Checked = !item.Checked;
            SaveAll();
        }
        /// <summary>
        /// Exports the zones as CSV to the chosen file and remembers that folder for the next
        /// dialog. Any exception from the dialog or the write becomes an error panel instead of
        /// leaving the handler.
        /// </summary>
        private static void ClickSaveCSV(object sender, EventArgs e)
        {
            try {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "CSV Таблица (*.csv)|*.csv|Текстовый Файл (*.txt)|*.txt|Все файлы|*.*";
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.InitialDirectory = settings.SaveDirPath;
                DialogResult result = saveFileDialog.ShowDialog();
                if (result == DialogResult.OK) {
                    areas.SaveCSV(saveFileDialog.FileName);
                    ShowPanel(String.Format("Сохранено в {0}", Path.GetFileName(saveFileDialog.FileName)));
                    settings.SaveDirPath = Path.GetDirectoryName(saveFileDialog.FileName);
                    SaveAll();
                }
            }
            catch (Exception exc) {
                ShowPanel("Ошибка сохранения", exc.Message, PanelStyle.Error);
            }
        }

        /// <summary>
        /// Same flow as the CSV export, writing XML instead.
        /// </summary>
        private static void ClickSaveXML(object sender, EventArgs e)
        {
            try {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "XML файл (*.xml)|*.xml|Все файлы|*.*";
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.InitialDirectory = settings.SaveDirPath;
                DialogResult result = saveFileDialog.ShowDialog();
                if (result == DialogResult.OK) {
                    areas.SaveXML(saveFileDialog.FileName);
                    ShowPanel(String.Format("Сохранено в {0}", Path.GetFileName(saveFileDialog.FileName)));
                    settings.SaveDirPath = Path.GetDirectoryName(saveFileDialog.FileName);
                    SaveAll();
                }
            }
            catch (Exception exc) {
                ShowPanel("Ошибка сохранения", exc.Message, PanelStyle.Error);
            }
        }

        /// <summary>
        /// Loads a zone list from an XML file the user chooses; on success the folder is remembered
        /// and the new list is written into the config file.
        /// </summary>
        private static void ClickLoadXML(object sender, EventArgs e)
        {
            try {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "XML файл (*.xml)|*.xml|Все файлы|*.*";
                openFileDialog.RestoreDirectory = true;
                openFileDialog.InitialDirectory = settings.SaveDirPath;
                DialogResult result = openFileDialog.ShowDialog();
                if (result == DialogResult.OK) {
                    // Loaded into a new list, so a file that fails to load leaves the zones as they were.
                    PriceAreas loaded = new PriceAreas();
                    loaded.LoadXML(openFileDialog.FileName);
                    areas = loaded;
                    ShowPanel(String.Format("Обновлено из {0}", Path.GetFileName(openFileDialog.FileName)));
                    settings.SaveDirPath = Path.GetDirectoryName(openFileDialog.FileName);
                    SaveAll();
                }
            } catch(Exception exc) {
                ShowPanel("Ошибка загрузки", exc.Message, PanelStyle.Error);
            }
        }

        private static void SetLogging(bool initLogging)
        {
            SetLogging(initLogging, false);
        }
        /// <summary>
        /// Turns logging on or off. Turning it on opens the file in Create mode when trimOldLog is
        /// set, which empties it, or in Append mode otherwise, and writes in code page 1251. If
        /// opening fails, an error panel appears and logging ends up off with the mark cleared.
        /// </summary>
        private static void SetLogging(bool initLogging, bool trimOldLog)
        {
            if (initLogging) {
                // Closes any open writer first, writing its end marker, so reopening does not
                // leave two writers on the same file.
                if (logWriter != null) SetLogging(false);
                try {
                    logWriter = null;
                    logStream = null;
                    logStream = File.Open(settings.logFilename, trimOldLog ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read);
                    logWriter = new StreamWriter(logStream, Encoding.GetEncoding(1251));
                    logMenuItem.Checked = true;
                    WriteLog("Начало записи");
                }
                catch (Exception exc) {
                    ShowPanel("Ошибка журнала", exc.Message, PanelStyle.Error);
                    SetLogging(false);
                    logMenuItem.Checked = false;
                }
            }
            else {
                // The end marker is written before closing, while logWriter is still set, because
                // WriteLog does nothing once it is null.
                if (logWriter != null) {
                    WriteLog("Завершение записи");
                    logWriter.Close();
                    logWriter = null;
                }
                if (logStream != null) {
                    logStream.Close();
                    logStream = null;
                }
                logMenuItem.Checked = false;
            }
        }

        private static void WriteLog(string logLine)
        {
            WriteLog(logLine, LogLineType.System);
        }

        /// <summary>
        /// Writes one line made of a yyyy.MM.dd HH:mm:ss timestamp, the type label and the text,
        /// then flushes at once so the file is current even if the process ends abruptly. Write
        /// errors are swallowed so logging cannot break the caller.
        /// </summary>
        private static void WriteLog(string logLine, LogLineType type)
        {
            if (logWriter == null) return;
            try {
                logWriter.WriteLine("{0} {1} {2}", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"), LogLineTypeName[(int)type], logLine);
                logWriter.Flush();
            }
            catch {}
        }

        /// <summary>
        /// The mark is flipped first, but SetLogging may clear it again on failure, so
        /// settings.logging is read from logMenuItem afterwards to record what actually happened.
        /// </summary>
        private static void ClickLogging(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            item.Checked = !item.Checked;
            SetLogging(item.Checked);
            settings.logging = logMenuItem.Checked;
            SaveAll();
        }

        /// <summary>
        /// With logging on, the file is reopened in Create mode, which truncates it and starts a
        /// fresh log; with logging off, the file is simply deleted.
        /// </summary>
        private static void ClickLoggingClear(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show("Будут удалены все записи журнала!\nПродолжить?",
                                                  "Stream Sentinel", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes) {
                if (logWriter != null) {
                    SetLogging(false);
                    SetLogging(true, true);
                }
                else {
                    try {
                        File.Delete(settings.logFilename);
                    }
                    catch(Exception exc) {
                        ShowPanel("Ошибка удаления файла", exc.Message, PanelStyle.Error);
                    }
                }
            }
        }

        private static void ClickLoggingOpen(object sender, EventArgs e)
        {
            Thread thread = new Thread(StartBrowser);
            thread.Start(settings.logFilename);
        }

        private static void ClickUpdate(object sender, EventArgs e)
        {
            PerformAreasUpdate();
        }

        /// <summary>
        /// Only clears the loop flag; the tray icon, panels and monitor are cleaned up after the
        /// main loop sees it.
        /// </summary>
        private static void ClickClose(object sender, EventArgs e)
        {
            continueFlag = false;
        }

        #endregion
        #region * CheckAddress function *
        /// <summary>
        /// Resolves one user-entered address on a worker thread. A literal IP is used as it is;
        /// otherwise the text is parsed as an absolute URI and its host is looked up by DNS, with a
        /// download size lookup when UseGetSize is on. If that throws, as for a bare host name that
        /// is no absolute URI, the whole text is looked up as a host name. The first returned
        /// address is taken, and the result is queued and AddressChecked posted for
        /// OnAddressChecked.
        /// </summary>
        private static void CheckAddressThread(object input)
        {
            if(!(input is CheckAddressResult)) return;
            CheckAddressResult o = (CheckAddressResult)input;
            try {
                string s = o.InputString;
                IPAddress address = null;
                if (!IPAddress.TryParse(s, out address)) {
                    try {
                        Uri uri = new Uri(s);
                        IPHostEntry entry = System.Net.Dns.GetHostEntry(uri.Host);
                        address = entry.AddressList[0];
                        // if "file download" info requested
                        if (settings.UseGetSize) {
                            int size = GetSize.Execute(s);
                            // A result of -1 means no size is known, so no extra line is added.
                            if (size != -1) {
                                o.extratext = new string[] { String.Format("Размер: {0}", GetSize.FormatSize(size)) };
                            }
                        }
                    } catch {
                        try {
                            address = System.Net.Dns.GetHostEntry(s).AddressList[0];
                        } catch {
                            address = null;
                        }
                    }
                }
                if (address != null) {
                    o.Address = address;
                }
                else {
                    o.ErrorFlag = true;
                    o.ErrorTitle = o.InputString;
                    o.ErrorString = "Неизвестный Адрес";
                }
            }
            catch(Exception exc)
            {
                // An unexpected exception is turned into an error panel only when ShowError is set
                // on the result.
                if (o.ShowError) { 
                    o.ErrorFlag = true;
                    o.ErrorString = exc.Message;
                }
            }
            lock (checkedAddresses) checkedAddresses.Add(o);
            MessageEnqueue.SendMessage(MessageType.AddressChecked);
        }

        /// <summary>
        /// Matches text starting with an http, https or ftp scheme, skips any user-info part ending
        /// in @, and captures the host up to the first colon or slash.
        /// </summary>
        static Regex urlRegex = new Regex(@"^(?:http|ftp|https):\/\/(?:[^@]+@)?([^\/:]+)[:\/]?");
        /// <summary>
        /// Matches only the shape of four dot-separated groups of one to three digits;
        /// CheckAddressThread then parses the value with IPAddress.TryParse.
        /// </summary>
        static Regex ipRegex = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$");
        /// <summary>
        /// Matches text that ends in one or more dot-terminated labels of word characters or
        /// hyphens, followed by a final label of one to four word characters.
        /// </summary>
        static Regex servernameRegex = new Regex(@"(?:[\w\-]+\.)+\w{1,4}$");
        /// <summary>
        /// Запускает асинхронный процесс получения информации об адресе.
        /// После получения информации об адресе - информация отображается в окошке.
        /// Способен работать параллельно с остальными процессами.
        /// </summary>
        /// <param name="inputAddress">Адрес - ip или имя</param>
        public static void CheckAddress(string inputAddress)
        {
            Thread thread = new Thread(CheckAddressThread);
            CheckAddressResult cAr = new CheckAddressResult();
            cAr.InputString = inputAddress;
            // Records the dialog that is open at the start, so OnAddressChecked re-enables that
            // form even if currentForm has changed since.
            cAr.currentForm = currentForm;
            thread.Start(cAr);
        }

        /// <summary>
        /// Drains every queued result under the list's lock. Failed checks show their error,
        /// excluded addresses get the short excluded panel, and others get a full info panel with
        /// any extra lines such as the download size. Each new panel closes earlier matching
        /// panels.
        /// </summary>
        private static void OnAddressChecked(Message m)
        {
            lock (checkedAddresses) {
                foreach (CheckAddressResult o in checkedAddresses) {
                    if (o.ErrorFlag) {
                        ShowPanel(o.ErrorTitle, o.ErrorString, PanelStyle.Error);
                    }
                    else {
                        if (!monitor.inExcludeList(o.Address)) {
                            DisplayAddressInfo(monitor, o.Address, true, InfoPanelIcon.Info, o.extratext);
                        }
                        else {
                            DisplayExcludedAddressInfo(monitor, o.Address, true, InfoPanelIcon.Info);
                        }
                    }
                    if (o.currentForm != null) {
                        o.currentForm.Enabled = true;
                    }
                }
                checkedAddresses.Clear();
            }
        }
        #endregion
        #region * Settings Serialization *
        /// <summary>
        /// Setting this swaps the whole settings object; panels and handlers read the field each
        /// time, so a swap affects everything shown afterwards.
        /// </summary>
        public static ApplicationSettings Settings {
            get { return settings; }
            set { settings = value; }
        }
        private static void SetTrayInfo(int ConnectionsCount)
        {
            sysIcon.Text = String.Format("Stream Sentinel\nСоединений: {0}", ConnectionsCount);
        }

        /// <summary>
        /// Сохраняет параметры в файл, при ошибке пишет в журнал
        /// </summary>
        private static void SaveAll()
        {
            FileStream fs = null;
            BinaryWriter bw = null;
            // Writes the zones, then the monitor's data, then the settings into one binary file in
            // the current folder. LoadAll reads them back in the same order, so the two must
            // change together.
            try {
                fs = File.OpenWrite("ssentinel.cfg");
                bw = new BinaryWriter(fs);
                areas.Save(bw);
                monitor.Save(bw);
                settings.Save(bw);
                bw.Close();
                fs.Close();
            }
            catch (Exception exc) {
                // A failure shows an error panel and logs the exception text, and the program
                // keeps running.
                ShowPanel("Ошибка сохранения параметров", PanelStyle.Error);
                WriteLog(exc.Message, LogLineType.Error);
            }
            finally {
                // Closing again in finally covers the paths where an exception stopped execution
                // before the explicit closes.
                if (bw != null) bw.Close();
                if (fs != null) fs.Close();
            }
        }
        /// <summary>
        /// Загружает параметры из файла.
        /// Если ошибка загрузки, то значения устанавливаются по умолчанию.
        /// </summary>
        private static void LoadAll()
        {
            FileStream fs = null;
            BinaryReader reader = null;
            // Zones, exclusions and settings are set to defaults before reading, and again if any
            // part of the read fails, so a missing or damaged config does not leave a mix of
            // loaded and default values.
            areas.Clear();
            monitor.RestoreExclusionList();
            settings.SetDefaultValues();
            Settings = settings;
            try {
                fs = File.OpenRead("ssentinel.cfg");
                reader = new BinaryReader(fs);
                areas.Clear();
                areas.Load(reader);
                monitor.Load(reader);
                settings.Load(reader);
                Settings = settings;
            }
            catch {
                areas.Clear();
                monitor.RestoreExclusionList();
                settings.SetDefaultValues();
                Settings = settings;
            }
            finally {
                if (reader != null) reader.Close();
                if (fs != null) fs.Close();
            }
        }
        #endregion

        #region * Show Address information *
        /// <summary>
        /// Excluded addresses get the short excluded panel and others the full zone panel; both
        /// replace earlier matching panels.
        /// </summary>
        private static void ShowAddressInfo(IPAddress address)
        {
            if (!monitor.inExcludeList(address)) {
                DisplayAddressInfo(monitor, address, true, InfoPanelIcon.Info);
            }
            else {
                DisplayExcludedAddressInfo(monitor, address, true, InfoPanelIcon.Info);
            }
        }

        /// <summary>
        /// Handles both name-resolution results. On success it shows a panel for each queued
        /// resolved host and clears the queue under its lock; on failure it shows an
        /// unknown-address error panel. Either way the open dialog is re-enabled.
        /// </summary>
        private static void OnHostNameResolvedMessage(Message m)
        {
            MessageType type = (MessageType)m.Msg;
            switch (type)
            {
                case MessageType.HostNameResolved:
                    if (monitor.resolvedNameHosts.Count != 0) {
                        lock (monitor.resolvedNameHosts) {
                            foreach (ResolvedHostEntry entry in monitor.resolvedNameHosts) {
                                ShowAddressInfo(entry.Address);
                            }
                            monitor.resolvedNameHosts.Clear();
                        }
                    }
                    break;
                case MessageType.HostNameResolvedError:
                    ShowPanel("Неизвестный Адрес", PanelStyle.Error);
                    break;
            }
            if (currentForm != null) {
                currentForm.Enabled = true;
            }
        }

        /// <summary>
        /// Runs on updateThread. It downloads into bufferAreas and then posts success or error, and
        /// OnAreaListUpdatedMessage handles the outcome on the loop's thread. noUpdateInProgress is
        /// set back at the end in both cases.
        /// </summary>
        private static void RefreshAreaListThread()
        {
            try {
                bufferAreas = new PriceAreas();
                bufferAreas.Download(settings.updateUrl, settings.useXmlAreaList);
                UpdateErrorMessage = "Success";
                MessageEnqueue.SendMessage(MessageType.AreaListUpdated);
            }
            catch (Exception exc) {
                UpdateErrorMessage = exc.Message;
                MessageEnqueue.SendMessage(MessageType.AreaListUpdateError);
            }
            noUpdateInProgress = true;
        }

        /// <summary>
        /// Marks an update as running and starts the download thread, unless one is already running
        /// as shown by a non-null updateThread.
        /// </summary>
        private static void PerformAreasUpdate()
        {
            noUpdateInProgress = false;
            if (updateThread == null) {
                updateThread = new Thread(RefreshAreaListThread);
                updateThread.Start();
            }
        }

        /// <summary>
        /// Swaps in the downloaded list and saves it on success; on failure it shows and logs the
        /// error. Clearing updateThread at the end allows the next download.
        /// </summary>
        private static void OnAreaListUpdatedMessage(Message m)
        {
            MessageType type = (MessageType)m.Msg;
            switch (type) {
                case MessageType.AreaListUpdated:
                    // прокатило, теперь переименуем буфер
                    areas = bufferAreas;
                    SaveAll();
                    ShowPanel("Список Обновлен");
                    WriteLog("Список Обновлен");
                    bufferAreas = null;
                    break;
                case MessageType.AreaListUpdateError:
                    ShowPanel("Ошибка Обновления", UpdateErrorMessage, PanelStyle.Error);
                    WriteLog(String.Format("Ошибка Обновления: {0}", UpdateErrorMessage), LogLineType.Error);
                    // сдвигаем время последнего обновления на 3 часа вперед
                    areas.lastUpdated = DateTime.Now.AddHours(3);
                    break;
            }
            updateThread = null;
        }

        private static void OnHostAddressResolvedMessage(Message m)
        {
            // запросим обновление таблицы разрешения IP адресов
            monitor.Refresh_CheckResolvedHosts();
        }
        #endregion

        /// <summary>
        /// Runs one session. It wires the monitor events, records the work area and initial
        /// stacking edges, loads saved state, and builds the tray and hot keys; then it runs the
        /// polling loop until Exit. Afterwards it removes the tray icon, closes the panels,
        /// disposes the monitor and unregisters the clipboard viewer.
        /// </summary>
        static void ApplicationProcess()
        {
            settings.SetDefaultValues();
            monitor = new TCPMonitor();
            monitor.ConnectionClosed += new MonitorEventHandler(OnConnectionClosed);
            monitor.ConnectionCreated += new MonitorEventHandler(OnConnectionCreated);
            monitor.HostResolved += new ResolvingEventHandler(OnHostResolved);
            workarea = Screen.PrimaryScreen.WorkingArea;
            // Top-anchored styles 0 and 1 start stacking at y = 0 and bottom-anchored styles 2 and
            // 3 at the work area bottom; ShowPanel and OnInfoPanelClosed move these edges as
            // panels come and go.
            lowLimit = new int[] { 0, 0, workarea.Bottom, workarea.Bottom };
            // Load or initialize values
            LoadAll();
            InitTray();
            SetTrayInfo(monitor.ConnectionsCount);
            InitHotkeys();
            if (settings.WatchClipboard) {
                // Registered here only when the option is saved as on; PropertiesClosed handles
                // later changes.
                mainWindow.RegisterClipboardViewer();
            }
            // Перед началом работы, очистим список всплывающих окон
            object[] ps = infoPanels.ToArray();
            foreach (InfoPanel panel in ps) {
                panel.Close();
            }
            /* **** THE MAIN LOOP **** */
            int ticks = 0;
            // Manual mode is forced on for the first Refresh so OnConnectionCreated shows no
            // panels for the connections reported then. ShowConnections then shows the current
            // list once, and the saved mode is restored.
            bool manualMode = settings.manualMode;
            settings.manualMode = true;
            monitor.Refresh();
            ShowConnections();
            settings.manualMode = manualMode;
            while (continueFlag) {
                monitor.Refresh();
                try {
                    // One pass runs currentInterval rounds of pumping Windows messages,
                    // dispatching queued cross-thread messages and sleeping 10 ms. Exceptions from
                    // handlers run here are swallowed so the loop keeps going.
                    for (int i = 0; i < currentInterval; i++) {
                        Application.DoEvents();
                        MessageEnqueue.CheckMessageEnqueue();
                        Thread.Sleep(10);
                        ticks++;
                        IntervalCounter++;
                    }
                }
                catch {}
                // With a variable interval, a new connection drops the interval to 2, and every
                // 2000 sleeps it doubles: 2, 4, 8, 16, 32, then it is capped at 50. Polling
                // therefore slows back down over roughly 100 s of quiet.
                if (IntervalCounter >= 2000) {
                    IntervalCounter = 0;
                    if (currentInterval < maximumInterval) {
                        currentInterval = Math.Min(maximumInterval, currentInterval * 2);
                        Console.WriteLine("INTERVAL: {0}", currentInterval);
                    }
                }
                // ticks accumulates sleeps across passes, so at an interval of 2 the block below
                // runs once every 25 passes.
                if (ticks >= maximumInterval) {
                    // run every ((maximumInterval * 10) milisec)
                    ticks = 0;
                    // When the working set exceeds 4,000,000 bytes, Windows is asked to trim it,
                    // which pages memory out without freeing it.
                    if (System.Environment.WorkingSet > 4000000L) {
                        SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                    }
                    // Check area update time
                    if (settings.autoUpdate) {
                        // Auto-update starts once refreshPeriodHours have passed since the zone
                        // list's lastUpdated, and only while neither an update nor a version check
                        // is running.
                        TimeSpan lastUpd = DateTime.Now - areas.lastUpdated;
                        if (lastUpd.TotalHours >= settings.refreshPeriodHours && noUpdateInProgress) {
                            PerformAreasUpdate();
                        }
                    }
                    if (settings.checkForUpdates) {
                        TimeSpan lastUpdCheck = DateTime.Now - settings.lastUpdateCheck;
                        if (lastUpdCheck.TotalHours >= checkUpdateInterval && noUpdateInProgress) {
                            // The version check clears the shared flag here, and CheckNewVersion
                            // sets it back when it is done.
                            noUpdateInProgress = false;
                            Thread ncv = new Thread(CheckNewVersion);
                            ncv.Start();
                        }
                    }
                    // When the work area changes, right-anchored panels move by the width change,
                    // and bottom-anchored panels and their stacking edges move by the height
                    // change. Example: a width going from 1280 to 1920 moves the right-side panels
                    // 640 pixels to the right.
                    if (workarea != Screen.PrimaryScreen.WorkingArea) {
                        Rectangle newarea = Screen.PrimaryScreen.WorkingArea;
                        if (workarea.Width != newarea.Width) {
                            int offsetw = newarea.Width - workarea.Width;
                            foreach (InfoPanel infp in infoPanels) {
                                if (infp.ShowStyle == ShowStyle.TopRight || infp.ShowStyle == ShowStyle.BottomRight) infp.Left += offsetw;
                            }
                        }
                        if (workarea.Height != newarea.Height) {
                            int offseth = newarea.Height - workarea.Height;
                            foreach (InfoPanel infp in infoPanels) {
                                if (infp.ShowStyle == ShowStyle.BottomLeft || infp.ShowStyle == ShowStyle.BottomRight) infp.Top += offseth;
                            }
                            lowLimit[(int)ShowStyle.BottomLeft] += offseth;
                            lowLimit[(int)ShowStyle.BottomRight] += offseth;
                        }
                        workarea = newarea;
                    }
                }
            }
            /* *********************** */
            sysIcon.Dispose();
            // Уберем всплывающие окна с экрана
            object[] pss = infoPanels.ToArray();
            foreach (InfoPanel panel in pss) {
                panel.Close();
            }
            monitor.Dispose();
            if (settings.WatchClipboard) {
                mainWindow.UnregisterClipboardViewer();
            }
        }

        /// <summary>
        /// Entry point: refuses platform IDs other than NT and Unix, refuses a second instance,
        /// then registers hot keys and message callbacks and runs ApplicationProcess. An exception
        /// that escapes the session is dumped to the error file, the hot key filter is removed and
        /// a message box is shown.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            /* check os platform */
            OperatingSystem osinfo = Environment.OSVersion;
            if (osinfo.Platform != System.PlatformID.Win32NT && osinfo.Platform != System.PlatformID.Unix) {
                MessageBox.Show("Необходима Windows NT/2K/XP/Vista");
                return;
            }
            /* check for runned copy */
            if (InstanceExists()) {
                MessageBox.Show("Программа уже запущена", "Stream Sentinel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            /* change current directory as app directory */
            if (Path.GetDirectoryName(Application.ExecutablePath) != Directory.GetCurrentDirectory()) {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);
            mainWindow = new MainWindow();
            mainWindow.ClipboardChanged += new EventHandler(OnClipboardChanged);
            bool restart;
            do {
                restart = false;
                try {
                    hotkeys = new GlobalHotKey();
                    hotkeys.HotKeyPressed += new HotKeyEventHandler(OnHotKeyPressed);
                    Application.AddMessageFilter(hotkeys);
                    // Callbacks are cleared before registering. The two area-list results share
                    // one handler, and so do the two host-name results.
                    MessageEnqueue.ClearCalback();
                    MessageEnqueue.AddCalback(MessageType.HostAddressResolved, OnHostAddressResolvedMessage);
                    MessageEnqueue.AddCalback(MessageType.AreaListUpdateError, OnAreaListUpdatedMessage);
                    MessageEnqueue.AddCalback(MessageType.AreaListUpdated, OnAreaListUpdatedMessage);
                    MessageEnqueue.AddCalback(MessageType.HostNameResolved, OnHostNameResolvedMessage);
                    MessageEnqueue.AddCalback(MessageType.HostNameResolvedError, OnHostNameResolvedMessage);
                    MessageEnqueue.AddCalback(MessageType.NewVersionAvailible, OnNewVersionAvailible);
                    MessageEnqueue.AddCalback(MessageType.UpdateChecked, OnUpdateChecked);
                    MessageEnqueue.AddCalback(MessageType.AddressChecked, OnAddressChecked);
                    ApplicationProcess();
                }
                catch (Exception exc){
                    /* dump error */
                    FileStream fs = null;
                    StreamWriter sw = null;
                    try {
                        // Append mode keeps earlier crash reports; each new one starts with a
                        // blank line, then the product version, then the time with the full
                        // exception text.
                        fs = File.Open("ssentinel.err", FileMode.Append);
                        sw = new StreamWriter(fs);
                        /* write info */
                        sw.WriteLine();
                        sw.WriteLine(Application.ProductVersion);
                        sw.WriteLine("{0}: {1}", DateTime.Now, exc.ToString());
                    }
                    catch { }
                    finally {
                        if (sw != null) sw.Close();
                        if (fs != null) fs.Close();
                        if (hotkeys != null) {
                            Application.RemoveMessageFilter(hotkeys);
                            hotkeys.Dispose();
                        }
                    }
                    MessageBox.Show(String.Format("Ошибка: {0}\nМы будем Вам благодарны, если Вы сообщите разработчику о данной ошибке.\nБолее подробная информация об ошибке сохранена в файл ssentinel.err",
                                                  exc.Message), "Stream Sentinel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (settings.WatchClipboard) {
                        mainWindow.UnregisterClipboardViewer();
                    }
                }
            }
            while (restart);
            WriteLog("Завершение программы");
            SetLogging(false);
        }

        /// <summary>
        /// Only clipboard text matching the URL or dotted-quad patterns is checked, so copying a
        /// bare host name or ordinary text does nothing.
        /// </summary>
        private static void OnClipboardChanged(object sender, EventArgs e)
        {
            if (Clipboard.ContainsText()) {
                string s = Clipboard.GetText().Trim();
                if (urlRegex.IsMatch(s) || ipRegex.IsMatch(s)) {
                    CheckAddress(s);
                }
            }
        }

        /// <summary>
        /// The ids are the ones given in InitHotkeys; passing null is fine because both handlers
        /// ignore their arguments.
        /// </summary>
        private static void OnHotKeyPressed(int id)
        {
            switch (id) {
                case 1: // Show connections
                    ClickShowConnections(null, null);
                    break;
                case 2: // Check action
                    ClickCheckDialog(null, null);
                    break;
            }
        }

        /// <summary>
        /// Creates or opens the mutex named by ValueName; createdNew is false when another process
        /// already created it, which means a copy is already running.
        /// </summary>
        private static bool InstanceExists()
        {
            bool aIsNewMutex;
            mutex = new Mutex(false, ValueName, out aIsNewMutex);
            return !aIsNewMutex;
        }

        /// <summary>
        /// These overloads fill in defaults (not exclusive, no icon, no count, no connection
        /// details, no extra lines), and all of them end in the seven-argument version.
        /// </summary>
        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress)
        {
            return DisplayAddressInfo(sender, ipAddress, false, InfoPanelIcon.None);
        }

        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive)
        {
            return DisplayAddressInfo(sender, ipAddress, exclusive, InfoPanelIcon.None);
        }

        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, InfoPanelIcon infoIcon)
        {
            return DisplayAddressInfo(sender, ipAddress, false, infoIcon);
        }

        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive, InfoPanelIcon infoIcon)
        {
            return DisplayAddressInfo(sender, ipAddress, exclusive, infoIcon, false);
        }

        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive, InfoPanelIcon infoIcon, bool ShowConnectionsNumber)
        {
            return DisplayAddressInfo(sender, ipAddress, exclusive, infoIcon, ShowConnectionsNumber, null, null);
        }

        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive, InfoPanelIcon infoIcon, string[] extraText)
        {
            return DisplayAddressInfo(sender, ipAddress, exclusive, infoIcon, false, null, extraText);
        }

        /// <summary>
        /// Shows a panel only when the address falls in a priced zone or all connections are
        /// displayed, and returns null otherwise.
        /// </summary>
        private static InfoPanel DisplayAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive, InfoPanelIcon infoIcon, bool ShowConnectionsNumber, 
                                                    TcpExConnectionInformation extraInformation, string[] extraText)
        {
            InfoPanel retPanel = null;
            string strIP = ipAddress.ToString();
            AreaInformation area = areas.GetArea(ipAddress);
            if (area != null || settings.displayAllConnections) {
                PanelStyle style;
                string[] entries = new string[4];
                List<string> psa = new List<string>();
                Dictionary<int, Bitmap> icons = new Dictionary<int, Bitmap>();
                // entry[0] & entry[1] equal to process name
                entries[0] = entries[1] = extraInformation != null ? Path.GetFileName(extraInformation.GetProcessName()) : null;

                if (area != null) {
                    entries[2] = area.Name;
                    entries[3] = String.Format("Цена: {0} руб/МБ", area.Price);
                    // The price is compared as text, so only the exact string 0.00 counts as a
                    // free zone; any other price gives the partly free style.
                    style = (area.Price != "0.00") ? PanelStyle.AreaPartlyFree : PanelStyle.AreaFree;
                }
                else {
                    style = PanelStyle.AreaInternet;
                    entries[2] = "Зона обычной тарификации";
                }
                // Extra lines such as the download size come first; the entries chosen in
                // settings.outputInfo follow in that list's order, and empty ones are skipped.
                if (extraText != null) {
                    psa.AddRange(extraText);
                }
                foreach (CheckedIndex cin in settings.outputInfo) {
                    if (cin.Checked && entries[cin.Index] != null && entries[cin.Index] != "") {
                        // A process icon is keyed by the line index it will occupy, which is
                        // psa.Count before the line is added. Example: one extra line followed by
                        // checked index 1 puts the icon at key 1, next to the process name.
                        if (cin.Index == 1 && extraInformation != null) {
                            Bitmap bm = extraInformation.GetProcessSmallIcon();
                            if (bm != null)
                                icons.Add(psa.Count, bm);
                        }
                        psa.Add(entries[cin.Index]);
                    }
                }
                retPanel = ShowPanel(strIP, psa.ToArray(), style, icons);
                retPanel.SymbolIcon = infoIcon;
                if (exclusive) {
                    /* происходит перебор уже созданных панелей, если имеются панели созданные для такого же адреса - они закрываются */
                    object[] panels = infoPanels.ToArray();
                    foreach (InfoPanel p in panels) {
                        if (retPanel != p && retPanel.IsLikePanel(p)) {
                            p.StartClosing(false);
                        }
                    }
                    // When a file name is among the shown lines, similar connections are counted
                    // with CountSimilarConnectionsEx; otherwise with CountSimilarConnections and
                    // the connection's direction.
                    if (ShowConnectionsNumber && extraInformation != null) {
                        if (isFilenameDisplays()) retPanel.ConnectionNumber = monitor.CountSimilarConnectionsEx(extraInformation);
                        else retPanel.ConnectionNumber = monitor.CountSimilarConnections(extraInformation, monitor.IsOutboundConnection(extraInformation));
                    }
                }
                // TryToResolve returns null when no name is known yet; OnHostResolved later
                // retitles every panel that shows this address.
                if (settings.resolveHosts) {
                    string host = monitor.TryToResolve(ipAddress);
                    if (host != null) {
                        retPanel.Title = host;
                    }
                }
            }
            return retPanel;
        }

        /// <summary>
        /// True when any checked output entry has index 0 or 1, both of which hold the process
        /// name.
        /// </summary>
        private static bool isFilenameDisplays()
        {
            foreach (CheckedIndex cin in settings.outputInfo) {
                if (cin.Index <= 1 && cin.Checked)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Excluded addresses skip the zone lookup and always use the free style. In exclusive
        /// mode, any panel with the same address and icon is closed at once, with Close rather than
        /// StartClosing.
        /// </summary>
        private static InfoPanel DisplayExcludedAddressInfo(TCPMonitor sender, IPAddress ipAddress, bool exclusive, InfoPanelIcon infoIcon)
        {
            InfoPanel retPanel = null;
            string strIP = ipAddress.ToString();
            if (exclusive) {
                object[] panels = infoPanels.ToArray();
                foreach (InfoPanel p in panels) {
                    if (p.Address == strIP && p.SymbolIcon == infoIcon) {
                        p.Close();
                    }
                }
            }
            retPanel = ShowPanel(strIP, "Исключаемый адрес", PanelStyle.AreaFree);
            retPanel.SymbolIcon = infoIcon;
            if (settings.resolveHosts) {
                string host = monitor.TryToResolve(ipAddress);
                if (host != null) {
                    retPanel.Title = host;
                }
            }
            return retPanel;
        }

        private static InfoPanel DisplayConnection(TCPMonitor sender, TcpConnectionInformation tcpInfo)
        {
            return DisplayConnection(sender, tcpInfo, false);
        }
        /// <summary>
        /// Returns null without a panel for inbound connections unless inbound display is on. The
        /// icon marks the direction, and exclusiveWindow decides whether older panels for the same
        /// target close. The cast requires the monitor to hand out TcpExConnectionInformation
        /// objects.
        /// </summary>
        private static InfoPanel DisplayConnection(TCPMonitor sender, TcpConnectionInformation tcpInfo, bool ShowConnectionNumber)
        {
            bool outbound = sender.IsOutboundConnection(tcpInfo);
            if (!outbound && !settings.displayInboundConnections) return null;
            return DisplayAddressInfo(sender, tcpInfo.RemoteEndPoint.Address, settings.exclusiveWindow, 
                                      outbound ? InfoPanelIcon.Outbound : InfoPanelIcon.Inbound, 
                                      ShowConnectionNumber, (TcpExConnectionInformation)tcpInfo, null);
        }
        #region * monitor event handlers *
        /// <summary>
        /// Every open panel whose Address matches the resolved IP gets the host name as its title.
        /// </summary>
        private static void OnHostResolved(TCPMonitor sender, IPAddress address, IPHostEntry entry)
        {
            string strIP = address.ToString();
            foreach (InfoPanel infp in infoPanels) {
                if (infp.Address == strIP) {
                    infp.Title = entry.HostName;
                }
            }
        }

        /// <summary>
        /// Shows a panel unless in manual mode, and updates the tray count. When the variable
        /// interval is on, it drops the poll interval to its minimum. It then logs the connection
        /// with the cached host name if one is known, or the IP otherwise.
        /// </summary>
        private static void OnConnectionCreated(TCPMonitor sender, TcpConnectionInformation tcpInfo)
        {
            if (!settings.manualMode) {
                DisplayConnection(sender, tcpInfo);
            }
            SetTrayInfo(sender.ConnectionsCount);
            if (settings.useVariableInterval) {
                currentInterval = minimumInterval;
                IntervalCounter = 0;
                Console.WriteLine("INTERVAL: {0}", currentInterval);
            }
            TcpExConnectionInformation tcpsInfo = (TcpExConnectionInformation)tcpInfo;
            // log
            string remh = sender.LookInCache(tcpsInfo.RemoteEndPoint.Address);
            if (tcpsInfo.Outbound) {
                WriteLog(String.Format("Установлено ИСХОДЯЩЕЕ к {0}:{1} ({2})", remh == null ? tcpsInfo.RemoteEndPoint.Address.ToString() : remh, tcpsInfo.RemoteEndPoint.Port, tcpsInfo.GetProcessName()), LogLineType.Monitor);
            }
            else {
                WriteLog(String.Format("Установлено ВХОДЯЩЕЕ от {0}:{1} ({2})", remh == null ? tcpsInfo.RemoteEndPoint.Address.ToString() : remh, tcpsInfo.RemoteEndPoint.Port, tcpsInfo.GetProcessName()), LogLineType.Monitor);
            }
            // debug
            Console.WriteLine(connectionFormatString, "Connected", tcpInfo.LocalEndPoint, tcpInfo.RemoteEndPoint);
        }

        /// <summary>
        /// Only updates the tray count, logs the closed connection with its direction and process,
        /// and writes a console trace line.
        /// </summary>
        private static void OnConnectionClosed(TCPMonitor sender, TcpConnectionInformation tcpInfo)
        {
            SetTrayInfo(sender.ConnectionsCount);
            TcpExConnectionInformation xcon = (TcpExConnectionInformation)tcpInfo;
            if (xcon.Outbound) {
                WriteLog(String.Format("Завершено ИСХОДЯЩЕЕ к {0} ({1})", xcon.RemoteEndPoint, xcon.GetProcessName()),
                         LogLineType.Monitor);
            }
            else {
                WriteLog(String.Format("Завершено ВХОДЯЩЕЕ от {0} ({1})", xcon.RemoteEndPoint, xcon.GetProcessName()),
                         LogLineType.Monitor);
            }
            Console.WriteLine(connectionFormatString, "Disconnected", tcpInfo.LocalEndPoint, tcpInfo.RemoteEndPoint);
        }
        #endregion

        /* Autorun in registry functions */
        #region * AutoRun modification *
        public static void ModifyAutorun(bool install)
        {
            // CreateSubKey opens the Run key or creates it; removal passes false so a missing
            // value raises no error.
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath);
            if (install) {
                rk.SetValue(ValueName, Application.ExecutablePath);
            }
            else {
                rk.DeleteValue(ValueName, false);
            }
            rk.Close();
        }

        /// <summary>
        /// True only if the Run value exists and equals this executable's path exactly; a value
        /// pointing to any other path counts as not set.
        /// </summary>
        public static bool IsAutorunSet()
        {
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath);
            string regValue = (string)rk.GetValue(ValueName, null);
            rk.Close();
            if (regValue != null) {
                if (regValue == Application.ExecutablePath) return true;
            }
            return false;
        }
        #endregion
        #region * Check for Updates *
        /// <summary>
        /// Filled by CheckNewVersion from the response before it posts NewVersionAvailible, then
        /// read by the notice panel and its click handler.
        /// </summary>
        private static string updateUrl = "";
        private static string updateTitle = "";

        private static UInt32 StrToVersion(string version)
        {
            string[] subStrings = version.Split('.');
            return Convert.ToUInt32(subStrings[3]) |
                   (Convert.ToUInt32(subStrings[2]) << 8) |
                   (Convert.ToUInt32(subStrings[1]) << 16) |
                   (Convert.ToUInt32(subStrings[0]) << 24);
        }
        /// <summary>
        /// Runs on a worker thread and reads the response in code page 1251. The version line is
        /// parsed as hexadecimal and compared with the packed product version, so 01020305 counts
        /// as newer than 1.2.3.4. Any failure records the check as done 18 hours ago, so the next
        /// try comes 150 hours later instead of 168.
        /// </summary>
        private static void CheckNewVersion()
        {
            try {
                WebRequest request = WebRequest.Create(UpdateCheckUrl);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader responseReader = new StreamReader(responseStream, System.Text.Encoding.GetEncoding(1251));
                try {
                    string checkWord = responseReader.ReadLine();
                    // The response is read line by line: a check word, the version, the download
                    // link and the panel title. Anything else is ignored, and the check time is
                    // recorded whatever the first line is.
                    if (checkWord == "StreamSentinel") {
                        string versionString = responseReader.ReadLine();
                        UInt32 availibleVersion = Convert.ToUInt32(versionString, 16);
                        UInt32 currentVersion = StrToVersion(Application.ProductVersion);
                        if (availibleVersion > currentVersion) {
                            updateUrl = responseReader.ReadLine();
                            updateTitle = responseReader.ReadLine();
                            MessageEnqueue.SendMessage(MessageType.NewVersionAvailible);
                        }
                    }
                    settings.lastUpdateCheck = DateTime.Now;
                }
                finally {
                    /* close all streams */
                    responseReader.Close();
                    responseStream.Close();
                    response.Close();
                }
            }
            catch
            {
                settings.lastUpdateCheck = DateTime.Now;
                settings.lastUpdateCheck = settings.lastUpdateCheck.AddHours(-18);
            }
            // The settings are saved on the UI thread, in OnUpdateChecked.
            MessageEnqueue.SendMessage(MessageType.UpdateChecked);
            // The main loop cleared this before starting the thread; setting it back lets updates
            // and checks start again.
            noUpdateInProgress = true;
        }

        private static void OnUpdateChecked(Message m)
        {
            SaveAll();
        }

        private static void OnNewVersionAvailible(Message m)
        {
            // The panel's timer is stopped so the notice stays on screen until it is closed, and
            // clicking it opens the download link.
            InfoPanel info = ShowPanel(updateTitle, "Нажмите здесь, для более подробной информации", PanelStyle.Standart);
            info.StopTimer();
            info.MouseClick += OnUpdateFormMouseClick;
            WriteLog("Получено уведомление о выходе новой версии");
        }

        private static void OnUpdateFormMouseClick(object sender, MouseEventArgs e)
        {
            // Only an absolute http or https link from the response is opened; anything else is
            // ignored.
            if (updateUrl != null && updateUrl != "") {
                Uri link;
                if (Uri.TryCreate(updateUrl.Trim(), UriKind.Absolute, out link) &&
                    (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps)) {
                    Thread thread = new Thread(StartBrowser);
                    thread.Start(link.AbsoluteUri);
                }
            }
        }
        #endregion
        #region * Pops up panels *
        /// <summary>
        /// Starts closing every panel from a copy of the list, because closing removes panels from
        /// infoPanels.
        /// </summary>
        private static void CloseAllPanels()
        {
            object[] ps = infoPanels.ToArray();
            foreach (InfoPanel panel in ps) {
                panel.StartClosing(false);
            }
        }

        /// <summary>
        /// These overloads supply an empty or one-line body and the standard style where none is
        /// given, and all of them end in the full ShowPanel.
        /// </summary>
        private static InfoPanel ShowPanel(string title, string subtitle, Color bgColor, Color fgColor)
        {
            return ShowPanel(title, new string[] { subtitle }, bgColor, fgColor);
        }
        private static InfoPanel ShowPanel(string title, string subtitle, PanelStyle style)
        {
            return ShowPanel(title, new string[] { subtitle }, style);
        }
        private static InfoPanel ShowPanel(string title, string subtitle)
        {
            return ShowPanel(title, new string[] { subtitle }, PanelStyle.Standart);
        }
        private static InfoPanel ShowPanel(string title)
        {
            return ShowPanel(title, new string[] { }, PanelStyle.Standart);
        }
        private static InfoPanel ShowPanel(string title, PanelStyle style)
        {
            return ShowPanel(title, new string[] { }, style);
        }
        private static InfoPanel ShowPanel(string title, string[] subtitle)
        {
            return ShowPanel(title, subtitle, PanelStyle.Standart);
        }
        private static InfoPanel ShowPanel(string title, string[] subtitle, PanelStyle style)
        {
            return ShowPanel(title, subtitle, style, null);
        }
        /// <summary>
        /// Maps a style to its background and text colours from settings; an unlisted style keeps
        /// the standard pair set before the switch.
        /// </summary>
        private static InfoPanel ShowPanel(string title, string[] subtitle, PanelStyle style, Dictionary<int, Bitmap> lineIcons)
        {
            // get panel color
            Color bgColor = settings.Colors.Standart;
            Color fgColor = settings.Colors.FontStandart;
            switch (style) {
                case  PanelStyle.Standart:
                    bgColor = settings.Colors.Standart;
                    fgColor = settings.Colors.FontStandart;
                    break;            
                case PanelStyle.Error:
                    bgColor = settings.Colors.Error;
                    fgColor = settings.Colors.FontError;
                    break;
                case PanelStyle.AreaFree:
                    bgColor = settings.Colors.AreaFree;
                    fgColor = settings.Colors.FontAreaFree;
                    break;
                case PanelStyle.AreaPartlyFree:
                    bgColor = settings.Colors.AreaPartlyFree;
                    fgColor = settings.Colors.FontAreaPartlyFree;
                    break;
                case PanelStyle.AreaInternet:
                    bgColor = settings.Colors.AreaInternet;
                    fgColor = settings.Colors.FontAreaInternet;
                    break;
            }
            return ShowPanel(title, subtitle, bgColor, fgColor, lineIcons);
        }
        private static InfoPanel ShowPanel(string title, string[] subtitle, Color bgColor, Color fgColor)
        {
            return ShowPanel(title, subtitle, bgColor, fgColor, null);
        }
        /// <summary>
        /// Even style numbers sit 2 pixels from the left edge, odd ones 2 pixels from the work
        /// area's right edge. Styles 0 and 1 stack down: each panel goes 2 pixels below the edge,
        /// and the edge moves to its bottom, so two 60-pixel panels from 0 get tops 2 and 64.
        /// Styles 2 and 3 stack up: the edge moves up by the height plus 2 and the panel takes it,
        /// so from a bottom of 1040 the tops are 978, then 916.
        /// </summary>
        private static InfoPanel ShowPanel(string title, string[] subtitle, Color bgColor, Color fgColor, Dictionary<int, Bitmap> lineIcons)
        {
            InfoPanel retPanel = new InfoPanel(title, settings.displayTime, settings.autohidePanel);
            retPanel.Title = title;
            retPanel.Width = settings.panelWidth;
            retPanel.Opacity = settings.opacityIndex;
            retPanel.TextColor = fgColor;
            retPanel.PanelFont = settings.panelFont;
            retPanel.PanelTextFont = settings.panelTextFont;
            retPanel.ShowStyle = settings.panelShowStyle;
            retPanel.Lines = subtitle;
            retPanel.LineIcons = lineIcons;
            infoPanels.Add(retPanel);
            retPanel.Left = ((int)settings.panelShowStyle % 2 == 0) ? 2 : workarea.Right - retPanel.Width - 2;
            // The height must be set before the stacking step, which uses it.
            retPanel.Height = retPanel.GetRecommendedHeight();
            if ((int)settings.panelShowStyle < 2) {
                retPanel.Top = lowLimit[(int)settings.panelShowStyle] + 2;
                lowLimit[(int)settings.panelShowStyle] = retPanel.Top + retPanel.Height;
            }
            else {
                lowLimit[(int)settings.panelShowStyle] -= (retPanel.Height + 2);
                retPanel.Top = lowLimit[(int)settings.panelShowStyle];
            }
            retPanel.BackgroundGradientColor = bgColor;
            // The foreground window is saved and restored around showing, so a new panel does not
            // take focus from the program in use.
            IntPtr oldWindow = GetForegroundWindow();
            if (settings.useVariableInterval) {
                retPanel.FadingShow();
            }
            else {
                retPanel.SimpleShow();
            }
            SetForegroundWindow(oldWindow);
            // With a queue limit, the oldest panels close until the count fits; each Close removes
            // its panel from infoPanels through its FormClosed handler, which is what ends the
            // loop.
            if (settings.queueLimit) {
                while (infoPanels.Count > settings.queueLength) {
                    ((InfoPanel)infoPanels[0]).Close();
                }
            }
            retPanel.FormClosed += OnInfoPanelClosed;
            return retPanel;
        }

        /// <summary>
        /// Removes the panel and closes its gap. For top styles, panels of the same style below it
        /// move up by its height plus 2 and the edge moves up; for bottom styles, panels above it
        /// move down and the edge moves down, reversing what ShowPanel added.
        /// </summary>
        private static void OnInfoPanelClosed(object sender, FormClosedEventArgs e)
        {
            InfoPanel panel = (InfoPanel)sender;
            infoPanels.Remove(sender);
            ShowStyle style = panel.ShowStyle;
            if ((int)style < 2) {
                foreach (InfoPanel infp in infoPanels) {
                    if (infp.ShowStyle == style && infp.Top > panel.Top) {
                        infp.Top -= panel.Height + 2;
                    }
                }
                lowLimit[(int)style] -= panel.Height + 2;
            }
            else {
                foreach (InfoPanel infp in infoPanels) {
                    if (infp.ShowStyle == style && infp.Top < panel.Top) {
                        infp.Top += panel.Height + 2;
                    }
                }
                lowLimit[(int)style] += panel.Height + 2;
            }
        }


        #endregion

        /// <summary>
        /// Previews a settings object from the Properties dialog: it swaps the object in, shows one
        /// sample panel per style and the current connections, then restores the original. Panels
        /// created here keep the preview look after the swap back.
        /// </summary>
        public static void CheckConfig(Properties prop)
        {
            ApplicationSettings originalSettings = settings;
            CloseAllPanels();
            Settings = prop.Settings;
            ShowPanel("Stream Sentinel", "Полностью оплачиваемая зона", PanelStyle.AreaInternet);
            ShowPanel("Stream Sentinel", "Частично оплачиваемая зона", PanelStyle.AreaPartlyFree);
            ShowPanel("Stream Sentinel", "Бесплатная зона", PanelStyle.AreaFree);
            ShowPanel("Stream Sentinel", "Сообщение об ошибке", PanelStyle.Error);
            ShowPanel("Stream Sentinel", "Стандартное сообщение", PanelStyle.Standart);
            ShowConnections();
            Settings = originalSettings;
        }
    }
}
