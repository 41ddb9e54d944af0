using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;

namespace ZaldeVia
{
    /// <summary>
    /// The main part of the window: state, the loose-XAML window and its wiring, rendering from
    /// state, polling, logging and the small dialog builders the other parts use.
    /// </summary>
    internal sealed partial class DesktopApp
    {
        // Fields read and written by name through reflection (UiThemeTests, UpdateTests) stay
        // non-public instance fields: window, notice, displayedRoutingStatus, updateMessage,
        // offeredUpdate.
        readonly Window window;
        readonly bool preview;
        string notice = "";
        RoutingSessionStatus displayedRoutingStatus;
        string updateMessage;
        Updates.Release offeredUpdate;
        string offeredEnvelope;

        bool busy, exiting, probing, launchingGame, importingLines, fromTray, stoppingFaultedSession;
        bool updateChecking, updateDownloading, updateRestarting, updateReady;
        string selectedName;
        Preferences prefs;

        // The game session: the routing service carries the line and the capture; the launch group
        // is the named job the service binds, so games started into it are routed with their children.
        RoutingServiceSession processSession;
        ApplicationLaunchGroup launchGroup;
        string processProfile;

        LatencyResult latency;
        string latencyName;
        DateTime latencyAt;
        int latencyVersion;

        readonly DispatcherTimer updateTimer;
        readonly DispatcherTimer pollTimer;
        Snapshot snapshot;
        string snapshotError = "";
        bool polling, rendering;
        Forms.NotifyIcon tray;
        Forms.ToolStripItem trayToggle;
        readonly List<string> logLines = new List<string>();

        static readonly string[] Pages = { "Home", "Mode", "Log", "Help", "About" };

        // Theme brushes by resource key: dark value, then light value. The dark WindowBg and the
        // light one are the colours UiThemeTests renders against; the caption colours WindowTheme
        // sets match them.
        static readonly string[][] Palette = {
            new[] { "WindowBg", "#191B1F", "#F5F6F8" },
            new[] { "CardBg", "#23262C", "#FFFFFF" },
            new[] { "ControlBg", "#2C3038", "#ECEEF2" },
            new[] { "Divider", "#343842", "#DDE5F2" },
            new[] { "TextPrimary", "#E9EAEC", "#202224" },
            new[] { "TextSecondary", "#9AA0AA", "#6B7280" },
            new[] { "Accent", "#315EEF", "#315EEF" },
            new[] { "AccentText", "#FFFFFF", "#FFFFFF" },
            new[] { "Selection", "#2A3A66", "#DCE5FD" },
            new[] { "Warning", "#E5A33B", "#B86E00" },
            new[] { "Success", "#3CB878", "#1E9E5A" },
            new[] { "NoticeBg", "#2E2A22", "#FFF4E0" },
        };

        static string PrefsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeVia", "preferences.xml"); }
        }

        /// <summary>
        /// Builds the window from the embedded MainWindow.xaml without showing it and without a WPF
        /// Application, so the self-tests and --render-preview can use it directly. Preview changes
        /// nothing on the machine: no settings are written and every action returns early.
        /// </summary>
        internal DesktopApp(bool preview)
        {
            this.preview = preview;
            prefs = Preferences.Load(PrefsPath);
            selectedName = prefs.Selected;
            using (Stream stream = typeof(DesktopApp).Assembly.GetManifestResourceStream("MainWindow.xaml"))
            {
                if (stream == null) throw new InvalidOperationException("界面资源缺失，请重新下载程序。");
                window = (Window)XamlReader.Load(stream);
            }
            ApplyBounds();
            ApplyTheme();
            window.Topmost = prefs.Pinned;
            Hook();
            // The first check runs a minute after start; UpdateTimer_Tick then moves it to every
            // four hours.
            updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            updateTimer.Tick += UpdateTimer_Tick;
            pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            pollTimer.Tick += PollTimer_Tick;
            Get<TextBlock>("WebsiteText").Text = "官网：" + Core.WebsiteUrl;
            Page("Home");
            Render();
            RenderUpdates();
        }

        /// <summary>Shows the window and runs the message loop until the program exits.</summary>
        internal void Run()
        {
            var app = new WpfApplication { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            window.Closed += delegate { app.Shutdown(); };
            window.Loaded += async delegate { await StartAsync(); };
            if (!preview) CreateTray();
            try { app.Run(window); }
            finally
            {
                pollTimer.Stop();
                updateTimer.Stop();
                if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
                // The job is kill-on-close, so whatever still runs in it ends with this handle; exit
                // is refused while launched games run, as the help text asks.
                if (launchGroup != null) launchGroup.Dispose();
            }
        }

        /// <summary>
        /// Writes the main window, laid out at its own size, as a PNG to fullPath, and the import
        /// dialog beside it (name-import.png).
        /// </summary>
        internal void RenderPreview(string fullPath)
        {
            Page("Home");
            Render();
            RenderUpdates();
            double width = double.IsNaN(window.Width) ? 456 : window.Width;
            double height = double.IsNaN(window.Height) ? 640 : window.Height;
            SavePicture((FrameworkElement)window.Content, width, height, Brush("WindowBg"), fullPath);
            string dialogPath = Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath) + "-import" + Path.GetExtension(fullPath));
            // With an output path the dialog is only built and saved, so the task has already
            // completed here.
            ImportDedicatedCodesDialog(dialogPath).GetAwaiter().GetResult();
        }

        async Task StartAsync()
        {
            Log("杰克网络 " + ShortVersion(RoutingRuntimeVersion.Current) + " 已启动" + (preview ? "（界面预览，不会改变连接）" : "") + "。");
            if (!preview)
            {
                try
                {
                    // A game session outlives the window; a restarted window takes it over again.
                    RoutingServiceSession attached = await Task.Run(() => RoutingServiceSession.Attach());
                    if (attached != null)
                    {
                        RoutingSessionStatus status = await Task.Run(() => attached.Status);
                        processSession = attached;
                        processProfile = status != null ? status.Profile : null;
                        displayedRoutingStatus = status;
                        Log("已接管运行中的游戏分流" + (processProfile != null ? "：" + processProfile : "") + "。");
                    }
                }
                catch (Exception ex) { Error(ex); }
                updateTimer.Start();
            }
            pollTimer.Start();
            await Poll();
            await RefreshLatencyAsync();
        }

        async void PollTimer_Tick(object sender, EventArgs e)
        {
            await Poll();
            await RefreshLatencyAsync();
        }

        Profile Selected
        {
            get { return snapshot == null || selectedName == null ? null : snapshot.Profiles.FirstOrDefault(x => x.Name == selectedName); }
        }

        /// <summary>
        /// True for the installed client: elvivel.exe running from its own version folder under the
        /// update root, which is where the launcher starts it. Only that copy can be replaced by an
        /// update; a copy run from anywhere else is the folder version.
        /// </summary>
        static bool ManagedClient
        {
            get
            {
                string exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                string expected = Path.Combine(Updates.UpdatePolicy.VersionPath(RoutingRuntimeVersion.Current), "elvivel.exe");
                return string.Equals(exe, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        bool Dark { get { return prefs.Theme != "light"; } }

        // ---------------------------------------------------------------- wiring

        void Hook()
        {
            window.Closing += Window_Closing;
            window.SourceInitialized += delegate { WindowTheme.Apply(window, Dark); };
            foreach (string page in Pages)
            {
                string name = page;
                Get<Button>("Nav" + name).Click += delegate { Page(name); };
            }
            Get<ListBox>("ProfileList").SelectionChanged += async delegate { await ProfileSelected(); };
            Get<Button>("AddButton").Click += delegate { Do(ImportAsync); };
            Get<Button>("ConnectButton").Click += delegate { fromTray = false; Do(() => ToggleSelectedAsync()); };
            Get<Button>("LaunchButton").Click += delegate {
                var item = Get<ComboBox>("LaunchTarget").SelectedItem as ComboBoxItem;
                if (item != null) LaunchGameAsync((string)item.Tag);
            };
            Get<Button>("ThemeButton").Click += delegate {
                prefs.Theme = Dark ? "light" : "dark";
                ApplyTheme();
                SavePrefs();
            };
            Get<Button>("PinButton").Click += delegate {
                prefs.Pinned = !prefs.Pinned;
                window.Topmost = prefs.Pinned;
                SavePrefs();
                Render();
            };
            Get<Button>("MenuButton").Click += delegate(object sender, RoutedEventArgs e) { OpenMenu((Button)sender); };
            Get<Button>("UpdateButton").Click += UpdateButton_Click;
            Get<Button>("UpdateBannerButton").Click += UpdateButton_Click;
            Get<RadioButton>("ModeGlobal").Checked += delegate { SetMode(false); };
            Get<RadioButton>("ModePrograms").Checked += delegate { SetMode(true); };
            Get<CheckBox>("KoreaCheck").Click += delegate { SetRuleOption(); };
            Get<CheckBox>("SeoulCloudCheck").Click += delegate { SetRuleOption(); };
            Get<Button>("AddProgramButton").Click += delegate { AddProgram(); };
            Get<Button>("RemoveProgramButton").Click += delegate { RemoveProgram(); };
            Get<ListBox>("ProgramList").SelectionChanged += delegate { if (!rendering) Render(); };
            Get<ComboBox>("LaunchTarget").SelectionChanged += delegate { if (!rendering) Render(); };
            Get<Button>("CopyDiagnosticsButton").Click += delegate { Do(CopyDiagnosticsAsync); };
        }

        /// <summary>Runs a UI action so that an unexpected failure ends up in the notice.</summary>
        async void Do(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { Error(ex); Render(); }
        }

        void OpenMenu(Button anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            menu.Items.Add(MenuEntry("检查更新", UpdateMenuItem_Click));
            menu.Items.Add(MenuEntry("导入专用线路码…", delegate { if (!preview && !busy) Do(() => ImportDedicatedCodesDialog(null)); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry(preview ? "关闭预览" : "退出程序", delegate { ExitApp(); }));
            menu.IsOpen = true;
        }

        static MenuItem MenuEntry(string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // Preview and a real exit close for good; otherwise the window goes to the tray and the
            // connection stays up.
            if (preview || exiting) return;
            e.Cancel = true;
            SaveBounds();
            window.Hide();
        }

        void CreateTray()
        {
            tray = new Forms.NotifyIcon { Text = "杰克网络", Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) };
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("打开窗口", null, delegate { ShowWindow(); });
            trayToggle = menu.Items.Add("连接", null, async delegate {
                fromTray = true;
                try { await ToggleSelectedAsync(); } catch (Exception ex) { Error(ex); }
            });
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { ExitApp(); });
            menu.Opening += delegate {
                Profile p = Selected;
                bool stop = p != null && (p.Running || processSession != null && processProfile == p.Name);
                trayToggle.Text = p == null ? "连接" : (stop ? "断开 " : "连接 ") + Label(p.Name);
                trayToggle.Enabled = p != null && !busy && !importingLines && !launchingGame;
            };
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowWindow(); };
            tray.Visible = true;
        }

        void ShowWindow()
        {
            fromTray = false;
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            Render();
        }

        void ExitApp()
        {
            if (preview) { window.Close(); return; }
            var group = launchGroup;
            bool gameRunning = false;
            try { gameRunning = group != null && group.HasLiveProcesses; } catch (Win32Exception) { gameRunning = true; }
            if (gameRunning)
            {
                Ask("游戏仍在运行。退出程序前，请先正常退出游戏。", "退出杰克网络", MessageBoxButton.OK);
                return;
            }
            exiting = true;
            SaveBounds();
            window.Close();
        }

        MessageBoxResult Ask(string text, string title, MessageBoxButton buttons)
        {
            return window.IsVisible
                ? MessageBox.Show(window, text, title, buttons, MessageBoxImage.Question)
                : MessageBox.Show(text, title, buttons, MessageBoxImage.Question);
        }

        async Task ProfileSelected()
        {
            if (rendering) return;
            var item = Get<ListBox>("ProfileList").SelectedItem as ListBoxItem;
            if (item == null) return;
            string name = (string)item.Tag;
            if (name == selectedName) return;
            selectedName = name;
            prefs.Selected = name;
            SavePrefs();
            ClearLatency();
            Render();
            await RefreshLatencyAsync();
        }

        void SetMode(bool programs)
        {
            if (rendering) return;
            string mode = programs ? "programs" : "global";
            if (prefs.ConnectionMode == mode) return;
            prefs.ConnectionMode = mode;
            SavePrefs();
            Profile p = Selected;
            if (processSession != null || p != null && p.Running) { notice = "连接模式已更改，断开并重新连接后生效。"; }
            Log("连接模式：" + (programs ? "游戏模式" : "全局模式") + "。");
            Render();
        }

        void SetRuleOption()
        {
            if (rendering) return;
            prefs.Korea = Get<CheckBox>("KoreaCheck").IsChecked == true;
            prefs.SeoulCloud = Get<CheckBox>("SeoulCloudCheck").IsChecked == true;
            SavePrefs();
            if (processSession != null) notice = "网络选项已更改，断开并重新连接后生效。";
            Render();
        }

        void AddProgram()
        {
            if (busy) return;
            string file = ChooseFile("程序 (*.exe)|*.exe", "添加游戏启动器或游戏程序");
            if (file == null) return;
            try
            {
                string path = ProcessRouting.ValidateApplications(new[] { file }, true).Single();
                if (!prefs.Applications.Contains(path, StringComparer.OrdinalIgnoreCase)) prefs.Applications.Add(path);
                SavePrefs();
                Log("已添加程序：" + Path.GetFileName(path) + "。");
                if (processSession != null) notice = "更改程序列表后，请断开重连。";
            }
            catch (Exception ex) { Error(ex); }
            Render();
        }

        void RemoveProgram()
        {
            var item = Get<ListBox>("ProgramList").SelectedItem as ListBoxItem;
            if (busy || item == null) return;
            string path = (string)item.Tag;
            prefs.Applications.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            SavePrefs();
            Log("已移除程序：" + Path.GetFileName(path) + "。");
            if (processSession != null) notice = "更改程序列表后，请断开重连。";
            Render();
        }

        async Task CopyDiagnosticsAsync()
        {
            RoutingSessionStatus status = displayedRoutingStatus;
            // Four-part versions have the form of an IPv4 address, so this line stays outside the
            // privacy filter that the rest goes through.
            string versions = "杰克网络 " + RoutingRuntimeVersion.Current + " · " + Environment.OSVersion.VersionString + " · " + (Environment.Is64BitProcess ? "x64" : "x86") + " · 管理员=" + Core.Admin +
                (status != null ? " · backend=" + status.BackendVersion : "");
            var text = new StringBuilder();
            text.AppendLine("连接模式=" + (prefs.ConnectionMode == "programs" ? "游戏模式" : "全局模式") + " 程序=" + prefs.Applications.Count + " 韩国网络=" + prefs.Korea + " 首尔云服务=" + prefs.SeoulCloud);
            Profile p = Selected;
            text.AppendLine("线路=" + (p == null ? "未选择" : p.Name + (p.Running ? " 已连接" : " 未连接") + (EmbeddedWireGuard.IsManaged(p) ? " 内置引擎" : " 旧版")));
            if (snapshotError.Length > 0) text.AppendLine("线路状态=" + snapshotError);
            if (status != null)
                text.AppendLine("游戏分流 phase=" + status.Phase + " health=" + status.HealthCode + " probe=" + status.ProbeFailures + " recovery=" + status.RecoveryAttempts +
                    " rules=" + status.Rules + " destinations=" + status.DestinationRules + " apps=" + status.Applications + " exit=" + status.Exit);
            else if (processSession != null) text.AppendLine("游戏分流 状态暂不可读");
            string recent = await Task.Run(() => RoutingDiagnosticReader.Recent());
            text.AppendLine("—— 运行记录 ——");
            foreach (string line in logLines) text.AppendLine(line);
            if (recent.Length > 0) { text.AppendLine("—— 分流服务记录 ——"); text.AppendLine(recent); }
            text.AppendLine("—— 窗口 ——");
            text.Append(WindowTheme.Diagnostics(window));
            Clipboard.SetText(versions + Environment.NewLine + UiPrivacy.Text(text.ToString()));
            notice = "诊断信息已复制。";
            Log(notice);
            SetNotice();
        }

        // ---------------------------------------------------------------- state to screen

        /// <summary>Redraws the window from the current state.</summary>
        void Render()
        {
            rendering = true;
            try
            {
                RenderProfiles();
                RenderSelected();
                RenderMode();
                RenderLatency();
                SetNotice();
                Get<Button>("PinButton").SetResourceReference(Control.ForegroundProperty, prefs.Pinned ? "Accent" : "TextSecondary");
            }
            finally { rendering = false; }
        }

        void RenderProfiles()
        {
            var list = Get<ListBox>("ProfileList");
            List<Profile> profiles = snapshot == null ? new List<Profile>() : snapshot.Profiles;
            // The list is rebuilt only when what it shows changed (a null Tag forces it), so the
            // selection and the open line menu are not reset on every poll.
            string signature = string.Join("\n", profiles.Select(p => p.Name + "|" + p.Running + "|" + Label(p.Name) + "|" + Note(p.Name) + "|" + (processSession != null && processProfile == p.Name)));
            if (list.Tag as string != signature)
            {
                list.Items.Clear();
                foreach (Profile p in profiles) list.Items.Add(LineItem(p));
                list.Tag = signature;
            }
            if (snapshot != null && Selected == null && profiles.Count > 0) { selectedName = profiles[0].Name; prefs.Selected = selectedName; }
            list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(x => (string)x.Tag == selectedName);
            list.IsEnabled = !busy && !importingLines && !launchingGame;
            Get<TextBlock>("EmptyText").Visibility = snapshot != null && profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        ListBoxItem LineItem(Profile p)
        {
            bool game = processSession != null && processProfile == p.Name;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var names = new StackPanel();
            names.Children.Add(new TextBlock { Text = Label(p.Name), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            string note = Note(p.Name);
            string sub = Label(p.Name) != p.Name ? p.Name : "";
            if (!string.IsNullOrWhiteSpace(note)) sub = sub.Length > 0 ? sub + " · " + note : note;
            if (sub.Length > 0)
            {
                var subText = new TextBlock { Text = sub, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                subText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                names.Children.Add(subText);
            }
            grid.Children.Add(names);
            var state = new TextBlock { Text = game ? "● 游戏模式" : p.Running ? "● 已连接" : "未连接", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontSize = 12 };
            state.SetResourceReference(TextBlock.ForegroundProperty, game || p.Running ? "Success" : "TextSecondary");
            Grid.SetColumn(state, 1);
            grid.Children.Add(state);
            return new ListBoxItem { Tag = p.Name, Content = grid, ContextMenu = LineMenu(p) };
        }

        /// <summary>The line menu: label and note, migration, edit, export and delete.</summary>
        ContextMenu LineMenu(Profile p)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuEntry("修改显示名称…", delegate { EditLabel(p); }));
            menu.Items.Add(MenuEntry("编辑备注…", delegate { EditNote(p); }));
            menu.Items.Add(new Separator());
            if (!EmbeddedWireGuard.IsManaged(p)) menu.Items.Add(MenuEntry("迁移到内置引擎", delegate { Do(() => Migrate(p)); }));
            menu.Items.Add(MenuEntry("编辑配置…", delegate { Do(() => EditConfigAsync(p)); }));
            menu.Items.Add(MenuEntry("导出配置…", delegate { Do(() => ExportConfigAsync(p)); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry("删除线路", delegate { Do(() => DeleteLineAsync(p)); }));
            foreach (object item in menu.Items) { var entry = item as MenuItem; if (entry != null) entry.IsEnabled = !preview; }
            return menu;
        }

        void EditLabel(Profile p)
        {
            if (busy || preview) return;
            string edited = EditText("显示名称 · " + p.Name, Label(p.Name));
            if (edited == null) return;
            string label = edited.Replace("\r", " ").Replace("\n", " ").Trim();
            prefs.Line(p.Name).Label = label.Length == 0 || label == p.Name ? null : label;
            SavePrefs();
            Get<ListBox>("ProfileList").Tag = null;
            Render();
        }

        void EditNote(Profile p)
        {
            if (busy || preview) return;
            string edited = EditText("备注 · " + Label(p.Name), Note(p.Name) ?? "");
            if (edited == null) return;
            string note = edited.Trim();
            prefs.Line(p.Name).Note = note.Length == 0 ? null : note;
            SavePrefs();
            Get<ListBox>("ProfileList").Tag = null;
            Render();
        }

        void RenderSelected()
        {
            Profile p = Selected;
            bool game = processSession != null;
            bool owner = game && p != null && processProfile == p.Name;
            bool programs = prefs.ConnectionMode == "programs";
            bool idle = !busy && !importingLines && !launchingGame;
            Get<TextBlock>("SelectedNameText").Text = p == null ? "未选择线路" : Label(p.Name);
            string state;
            if (p == null) state = snapshot == null ? "正在读取线路…" : "请选择或导入线路。";
            else if (owner) state = "游戏模式已连接 · " + prefs.Applications.Count + " 个程序";
            else if (p.Running)
            {
                TunnelStats stats;
                state = "已连接 · 全局模式";
                if (snapshot.Stats.TryGetValue(p.Name, out stats)) state += " · 接收 " + Core.Size(stats.Rx) + " · 发送 " + Core.Size(stats.Tx);
            }
            else state = "未连接 · " + (programs ? "游戏模式" : "全局模式");
            if (busy) state = "正在处理…";
            if (snapshotError.Length > 0) state += "\n" + snapshotError;
            Get<TextBlock>("SelectedStateText").Text = state;

            RoutingSessionStatus status = displayedRoutingStatus;
            string routing = null;
            if (owner && status != null)
            {
                routing = RoutingStatusPresentation.StateText(status);
                // An older service still runs the previous routing code after an update.
                if (RoutingStatusPresentation.NeedsRuntimeUpdate(status))
                    routing = (routing != null ? routing + "；" : "") + "后台组件仍是旧版本，请断开并重新连接以完成更新。";
            }
            var routingText = Get<TextBlock>("RoutingStateText");
            routingText.Text = routing ?? "";
            routingText.Visibility = string.IsNullOrEmpty(routing) ? Visibility.Collapsed : Visibility.Visible;

            var connect = Get<Button>("ConnectButton");
            connect.Content = p != null && (p.Running || owner) ? "断开" : "连接";
            connect.IsEnabled = !preview && idle && p != null;
            Get<Button>("AddButton").IsEnabled = !preview && idle;

            var target = Get<ComboBox>("LaunchTarget");
            string current = target.SelectedItem is ComboBoxItem ? (string)((ComboBoxItem)target.SelectedItem).Tag : null;
            string signature = string.Join("\n", prefs.Applications);
            if (target.Tag as string != signature)
            {
                target.Items.Clear();
                foreach (string path in prefs.Applications)
                    target.Items.Add(new ComboBoxItem { Content = Path.GetFileName(path), Tag = path, ToolTip = path });
                target.Tag = signature;
            }
            target.SelectedItem = target.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == current) ?? target.Items.OfType<ComboBoxItem>().FirstOrDefault();
            Get<Grid>("LaunchRow").Visibility = programs || owner ? Visibility.Visible : Visibility.Collapsed;
            // A launch either joins the running session of this line or starts one first.
            Get<Button>("LaunchButton").IsEnabled = !preview && idle && p != null && target.SelectedItem != null &&
                (owner ? RoutingStatusPresentation.CanLaunch(status) : !game && !p.Running);
        }

        void RenderMode()
        {
            bool programs = prefs.ConnectionMode == "programs";
            Get<RadioButton>("ModeGlobal").IsChecked = !programs;
            Get<RadioButton>("ModePrograms").IsChecked = programs;
            var korea = Get<CheckBox>("KoreaCheck");
            var seoul = Get<CheckBox>("SeoulCloudCheck");
            korea.IsChecked = prefs.Korea;
            seoul.IsChecked = prefs.SeoulCloud;
            korea.IsEnabled = seoul.IsEnabled = programs;
            var list = Get<ListBox>("ProgramList");
            string signature = string.Join("\n", prefs.Applications);
            if (list.Tag as string != signature)
            {
                list.Items.Clear();
                foreach (string path in prefs.Applications)
                    list.Items.Add(new ListBoxItem { Content = Path.GetFileName(path) + "    " + Path.GetDirectoryName(path), Tag = path, ToolTip = path });
                list.Tag = signature;
            }
            Get<Button>("AddProgramButton").IsEnabled = !busy;
            Get<Button>("RemoveProgramButton").IsEnabled = !busy && list.SelectedItem != null;
        }

        void ClearLatency()
        {
            latency = null;
            latencyName = null;
            // A probe started before this point sees another version and drops its result.
            latencyVersion++;
        }

        void RenderLatency()
        {
            Get<TextBlock>("LatencyText").Text = latency != null ? latency.Text : "—";
            Get<TextBlock>("LatencyTargetText").Text = latency != null ? latency.Target ?? "" : "";
        }

        /// <summary>
        /// A live routing warning or pause wins over the note of the last action; once it clears,
        /// that note shows again. Both go through the privacy filter.
        /// </summary>
        void SetNotice()
        {
            string routing = RoutingStatusPresentation.Notice(displayedRoutingStatus);
            string text = UiPrivacy.Text(!string.IsNullOrEmpty(routing) ? routing : notice ?? "");
            Get<TextBlock>("NoticeText").Text = text;
            Get<Border>("NoticePanel").Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Update state on the about page and in the banner. Update text is not run through the
        /// privacy filter: a four-part release version looks like an IPv4 address.
        /// </summary>
        void RenderUpdates()
        {
            bool offered = offeredUpdate != null;
            bool working = updateChecking || updateDownloading || updateRestarting;
            Get<TextBlock>("UpdateStatusText").Text = !string.IsNullOrEmpty(updateMessage) ? updateMessage : "当前版本 " + ShortVersion(RoutingRuntimeVersion.Current) + "。";
            Get<TextBlock>("UpdateBannerText").Text = !offered ? "" : updateDownloading ? updateMessage ?? "" : updateReady ? "更新已就绪 " + ShortVersion(offeredUpdate.version) : "发现新版本 " + ShortVersion(offeredUpdate.version);
            Get<Border>("UpdateBanner").Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
            var button = Get<Button>("UpdateButton");
            button.Content = updateReady ? "重启并更新" : offered ? "下载并更新" : "检查更新";
            button.IsEnabled = !preview && !working;
            var banner = Get<Button>("UpdateBannerButton");
            banner.Content = updateReady ? "重启并更新" : "更新";
            banner.IsEnabled = !preview && !working;
        }

        /// <summary>The first three parts of a version ("1.5.8.0" shows as "1.5.8").</summary>
        static string ShortVersion(string version)
        {
            return version == null ? "" : string.Join(".", version.Split('.').Take(3));
        }

        /// <summary>
        /// Reads the lines and the game session's status off the UI thread, then redraws. Skipped
        /// while an action runs; each action polls once it is done. A session whose service failed
        /// or vanished is stopped, so games never run on without their routing.
        /// </summary>
        async Task Poll()
        {
            if (busy || polling || exiting) return;
            polling = true;
            RoutingServiceSession session = processSession;
            RoutingSessionStatus status = null;
            bool alive = true;
            try
            {
                Snapshot current = await Task.Run(() => Core.ReadSnapshot());
                snapshot = current;
                snapshotError = current.Error ?? "";
                if (session != null)
                {
                    Tuple<RoutingSessionStatus, bool> read = await Task.Run(() => Tuple.Create(session.Status, session.IsRunning));
                    status = read.Item1;
                    alive = read.Item2;
                }
            }
            catch (Exception ex) { snapshotError = SafeError(ex); }
            finally { polling = false; }
            if (exiting) return;
            if (session == processSession) displayedRoutingStatus = status;
            Render();
            if (session != null && session == processSession && !busy && (!alive || status != null && status.Phase == "failed"))
                await EmergencyStopAsync(status != null && !string.IsNullOrEmpty(status.Message) && status.Phase == "failed"
                    ? status.Message : "游戏分流服务已停止，游戏流量不再经过线路。请重新连接。");
        }

        // ---------------------------------------------------------------- log and errors

        /// <summary>Adds a line to 运行记录; addresses are redacted.</summary>
        void Log(string text)
        {
            logLines.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + UiPrivacy.Text(text));
            if (logLines.Count > 500) logLines.RemoveRange(0, logLines.Count - 500);
            var box = Get<TextBox>("LogText");
            box.Text = string.Join(Environment.NewLine, logLines);
            box.ScrollToEnd();
        }

        void Error(Exception ex)
        {
            notice = SafeError(ex);
            Log("未完成：" + notice);
            SetNotice();
            // An action started from the tray reports there, since the window may be hidden.
            if (fromTray && tray != null) tray.ShowBalloonTip(5000, "杰克网络", notice, Forms.ToolTipIcon.Warning);
        }

        /// <summary>One line for the user, addresses redacted.</summary>
        string SafeError(Exception ex)
        {
            string message = ex.Message;
            if (string.IsNullOrWhiteSpace(message)) message = "操作未完成（" + ex.GetType().Name + "）。";
            message = message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
            return UiPrivacy.Text(message);
        }

        // ---------------------------------------------------------------- window helpers

        T Get<T>(string name) where T : class
        {
            return window.FindName(name) as T;
        }

        /// <summary>Shows one page of the main window and marks its navigation button.</summary>
        void Page(string name)
        {
            foreach (string page in Pages)
            {
                Get<FrameworkElement>(page + "Page").Visibility = page == name ? Visibility.Visible : Visibility.Collapsed;
                Get<Button>("Nav" + page).SetResourceReference(Control.ForegroundProperty, page == name ? "Accent" : "TextSecondary");
            }
        }

        /// <summary>The content area of a dialog made by Window(...); children go at absolute positions.</summary>
        Grid Page(Window dialog)
        {
            var panel = (DockPanel)dialog.Content;
            return panel.Children.OfType<Grid>().Last();
        }

        System.Windows.Media.Brush Brush(string key)
        {
            return window.Resources[key] as System.Windows.Media.Brush;
        }

        static SolidColorBrush Paint(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        void ApplyTheme()
        {
            bool dark = Dark;
            foreach (string[] entry in Palette) window.Resources[entry[0]] = Paint(dark ? entry[1] : entry[2]);
            // Needs the window handle; before the window exists SourceInitialized applies it.
            WindowTheme.Apply(window, dark);
        }

        /// <summary>
        /// A modal dialog in the window's theme. Its owner is the main window only once that has
        /// been shown; a never-shown owner would make WPF refuse the assignment (preview rendering).
        /// </summary>
        Window Dialog(string title, double height)
        {
            var d = new Window {
                Title = title, Height = height, Width = 480, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, FontFamily = window.FontFamily, FontSize = 13,
                Topmost = window.Topmost
            };
            // The dialog gets the window's current brushes and styles by copy; a dialog is short-lived.
            foreach (object key in window.Resources.Keys) d.Resources[key] = window.Resources[key];
            d.SetResourceReference(Control.BackgroundProperty, "WindowBg");
            d.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            if (window.IsVisible) { d.Owner = window; d.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            bool dark = Dark;
            d.SourceInitialized += delegate { WindowTheme.Apply(d, dark); };
            return d;
        }

        /// <summary>
        /// A dialog with a title and subtitle above a content area of width x height, in which
        /// Rect/Text/Multi/Btn place their elements by absolute position.
        /// </summary>
        Window Window(Window owner, string title, string subtitle, double width, double height, bool resizable)
        {
            Window d = Dialog(title, height);
            // The window takes the size of its header plus the content area.
            d.ClearValue(FrameworkElement.WidthProperty);
            d.ClearValue(FrameworkElement.HeightProperty);
            d.SizeToContent = SizeToContent.WidthAndHeight;
            d.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
            if (owner != null && owner.IsVisible) { d.Owner = owner; d.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            var panel = new DockPanel();
            var header = new StackPanel { Margin = new Thickness(16, 14, 16, 0) };
            header.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold });
            var sub = new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), MaxWidth = width - 32 };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            header.Children.Add(sub);
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            panel.Children.Add(new Grid { Width = width, Height = height });
            d.Content = panel;
            return d;
        }

        /// <summary>A card filling parent, behind everything already in it.</summary>
        Border Rect(Panel parent, string fill, string stroke, double radius)
        {
            var card = new Border { Background = Paint(fill), BorderBrush = Paint(stroke), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius) };
            parent.Children.Insert(0, card);
            return card;
        }

        TextBlock Text(string text, double x, double y, double width, double height, string color, double size)
        {
            var block = new TextBlock {
                Text = text, Margin = new Thickness(x, y, 0, 0), Width = width, Height = height, FontSize = size,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap, Foreground = Paint(color), IsHitTestVisible = false
            };
            // Messages stay readable above inputs placed later in the same area.
            Panel.SetZIndex(block, 1);
            return block;
        }

        TextBox Multi(double x, double y, double width, double height, string placeholder)
        {
            return new TextBox {
                Style = (Style)window.Resources["Multi"], Tag = placeholder, Margin = new Thickness(x, y, 0, 0), Width = width, Height = height,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                MaxLength = 16 * 1024 * 1024, FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12
            };
        }

        /// <summary>
        /// A button at an absolute position. result is what it does to its dialog: 0 (the default)
        /// closes it as cancelled, 1 closes it as accepted, -1 leaves it to the caller's handler.
        /// Empty colours keep the theme's; primary takes the accent style and the Enter key.
        /// </summary>
        Button Btn(string text, double x, double y, double width, double height, int result = 0, string background = "", string foreground = "", double size = 13, bool primary = false)
        {
            var button = new Button {
                Content = text, Margin = new Thickness(x, y, 0, 0), Width = width, Height = height, FontSize = size, Padding = new Thickness(4, 2, 4, 2),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
            };
            if (primary) { button.Style = (Style)window.Resources["PrimaryButton"]; button.IsDefault = true; }
            if (!string.IsNullOrEmpty(background)) button.Background = Paint(background);
            if (!string.IsNullOrEmpty(foreground)) button.Foreground = Paint(foreground);
            if (result == 0) button.IsCancel = true;
            else if (result == 1) button.Click += delegate { System.Windows.Window.GetWindow(button).DialogResult = true; };
            return button;
        }

        /// <summary>The name the user gave a line, or its own name.</summary>
        string Label(string profileName)
        {
            LineInfo line = prefs.Lines.FirstOrDefault(x => x != null && x.Name == profileName);
            return line != null && !string.IsNullOrWhiteSpace(line.Label) ? line.Label : profileName;
        }

        /// <summary>The user's note on a line, or null; reading it adds no settings entry.</summary>
        string Note(string profileName)
        {
            LineInfo line = prefs.Lines.FirstOrDefault(x => x != null && x.Name == profileName);
            return line != null ? line.Note : null;
        }

        /// <summary>A text editor dialog; null when cancelled.</summary>
        string EditText(string title, string content)
        {
            Window d = Dialog(title, 520);
            d.Width = 560;
            d.ResizeMode = ResizeMode.CanResizeWithGrip;
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var box = new TextBox {
                Text = content, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12
            };
            root.Children.Add(box);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            Grid.SetRow(buttons, 1);
            var save = new Button { Content = "保存", MinWidth = 96, Margin = new Thickness(0, 0, 10, 0), Style = (Style)window.Resources["PrimaryButton"] };
            var cancel = new Button { Content = "取消", MinWidth = 96, IsCancel = true };
            save.Click += delegate { d.DialogResult = true; };
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);
            d.Content = root;
            d.Loaded += delegate { box.Focus(); };
            return d.ShowDialog() == true ? box.Text : null;
        }

        /// <summary>An open-file dialog; null when cancelled.</summary>
        string ChooseFile(string filter, string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true };
            bool? chosen = window.IsVisible ? dialog.ShowDialog(window) : dialog.ShowDialog();
            return chosen == true ? dialog.FileName : null;
        }

        /// <summary>
        /// The configuration text of a line: the embedded engine's encrypted store, else this
        /// program's management copy, else a plain legacy .conf file. Null, with a notice, when
        /// none can be read (WireGuard's own encrypted files are not readable here).
        /// </summary>
        string Source(Profile p)
        {
            string text;
            if (EmbeddedWireGuard.IsManaged(p)) text = EmbeddedWireGuard.Read(p.Name);
            else
            {
                text = ConfigVault.Read(p.Name);
                if (text == null && !p.Encrypted && p.Path != null && File.Exists(p.Path))
                {
                    EmbeddedWireGuard.RejectReparsePath(p.Path);
                    // Same bound as Core.ValidateConfig.
                    if (new FileInfo(p.Path).Length > 65536) throw new InvalidDataException("配置文件过大。");
                    text = File.ReadAllText(p.Path);
                }
            }
            if (text == null)
            {
                notice = "无法读取线路「" + Label(p.Name) + "」的配置。由 WireGuard 客户端加密保存的线路请在原客户端中导出后重新导入。";
                Log(notice);
                SetNotice();
            }
            return text;
        }

        void ShowImportResult(Result r)
        {
            if (r == null) return;
            Log(r.Message);
            // A failure stays in the import dialog, which shows it itself.
            if (!r.Ok) return;
            notice = r.Message;
            Get<ListBox>("ProfileList").Tag = null;
            SetNotice();
        }

        /// <summary>Asks how to import; on OK its Tag holds true for line codes, false for a .conf file.</summary>
        Window ImportChoiceDialog()
        {
            Window d = Dialog("导入线路", 300);
            d.Width = 420;
            d.SizeToContent = SizeToContent.Height;
            d.Tag = false;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "选择导入方式", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
            var codes = new Button { Content = "线路码或线路文件（.jnet）", MinHeight = 40, Margin = new Thickness(0, 0, 0, 10), Style = (Style)window.Resources["PrimaryButton"] };
            var conf = new Button { Content = "WireGuard 配置文件（.conf）", MinHeight = 40, Margin = new Thickness(0, 0, 0, 14) };
            var cancel = new Button { Content = "取消", MinWidth = 96, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            codes.Click += delegate { d.Tag = true; d.DialogResult = true; };
            conf.Click += delegate { d.Tag = false; d.DialogResult = true; };
            panel.Children.Add(codes);
            panel.Children.Add(conf);
            panel.Children.Add(cancel);
            d.Content = panel;
            return d;
        }

        /// <summary>Writes a never-shown dialog's content, laid out at the dialog's size, as a PNG.</summary>
        void SaveDialogPreview(Window dialog, string path)
        {
            double width = double.IsNaN(dialog.Width) ? 480 : dialog.Width;
            double height = double.IsNaN(dialog.Height) ? 400 : dialog.Height;
            SavePicture((FrameworkElement)dialog.Content, width, height, Brush("WindowBg"), path);
        }

        static void SavePicture(FrameworkElement content, double width, double height, System.Windows.Media.Brush background, string path)
        {
            // Nothing here is shown, so the layout pass is run by hand before rendering.
            content.Measure(new Size(width, height));
            content.Arrange(new Rect(0, 0, width, height));
            content.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            var fill = new DrawingVisual();
            using (DrawingContext context = fill.RenderOpen()) context.DrawRectangle(background, null, new Rect(0, 0, width, height));
            bitmap.Render(fill);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(stream);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        // ---------------------------------------------------------------- preferences

        void SavePrefs()
        {
            // Preview never changes anything on the machine.
            if (preview) return;
            try { prefs.Save(PrefsPath); }
            catch (Exception ex) { Log("设置未能保存：" + SafeError(ex)); }
        }

        void ApplyBounds()
        {
            if (prefs.Width >= 360 && prefs.Height >= 480)
            {
                window.Width = prefs.Width;
                window.Height = prefs.Height;
            }
            if (prefs.Width > 0)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = prefs.Left;
                window.Top = prefs.Top;
            }
        }

        void SaveBounds()
        {
            Rect bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
            if (!bounds.IsEmpty && !double.IsNaN(bounds.Left) && bounds.Width > 0)
            {
                prefs.Left = bounds.Left;
                prefs.Top = bounds.Top;
                prefs.Width = bounds.Width;
                prefs.Height = bounds.Height;
            }
            SavePrefs();
        }

        // ---------------------------------------------------------------- game session

        Task Toggle(bool fromLaunch)
        {
            return ToggleSelectedAsync(fromLaunch);
        }

        /// <summary>
        /// Runs on a worker thread: starts the routing service for the line and the resolved
        /// programs, bound to a fresh launch group's job so that games launched into it are routed
        /// with their children.
        /// </summary>
        void StartProgramSession(Profile p, string[] rules)
        {
            if (processSession != null) throw new InvalidOperationException("游戏分流已在运行，请先断开。");
            RoutingServiceSession session = null;
            var group = new ApplicationLaunchGroup(() => session == null ? null : session.Status);
            try { session = RoutingServiceSession.Start(p.Name, rules, prefs.Korea, prefs.SeoulCloud, group.JobName); }
            catch { group.Dispose(); throw; }
            launchGroup = group;
            processProfile = p.Name;
            processSession = session;
        }

        /// <summary>
        /// Runs on a worker thread: ends the games of the launch group first, so none runs on
        /// without routing, then stops the routing service.
        /// </summary>
        void StopProgramSession()
        {
            RoutingServiceSession session = processSession;
            ApplicationLaunchGroup group = launchGroup;
            if (group != null) group.Stop();
            if (session != null) session.Dispose();
            if (group != null) group.Dispose();
            launchGroup = null;
            processProfile = null;
            processSession = null;
            displayedRoutingStatus = null;
        }

        ApplicationLaunchGroup CurrentLaunchGroup()
        {
            ApplicationLaunchGroup group = launchGroup;
            // A session taken over after a restart has no job this window can launch into.
            if (group == null || processSession == null)
                throw new InvalidOperationException("当前游戏分流由上次打开的窗口启动，请断开并重新连接后再启动游戏。");
            return group;
        }

        /// <summary>
        /// Refuses when the program is already running outside the launch group: a second start
        /// would only hand over to that instance, which is not routed.
        /// </summary>
        void EnsureLauncherNotRunning(string path)
        {
            string full = Path.GetFullPath(path);
            ApplicationLaunchGroup group = launchGroup;
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full)))
                using (process)
                {
                    string image = null;
                    try { image = process.MainModule.FileName; }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { continue; }
                    // An image that cannot be read counts as the same program.
                    if (image != null && !string.Equals(Path.GetFullPath(image), full, StringComparison.OrdinalIgnoreCase)) continue;
                    bool routed = false;
                    try { routed = group != null && group.Contains(process); }
                    catch (Win32Exception) { }
                    if (routed) continue;
                    throw new InvalidOperationException("「" + Path.GetFileName(full) + "」已在运行。请先正常退出它，再通过「启动并加速」打开，游戏才会使用线路。");
                }
        }

        /// <summary>Disconnecting ends the games of the launch group, so the user confirms it.</summary>
        bool ConfirmStopGameGroup()
        {
            ApplicationLaunchGroup group = launchGroup;
            if (processSession == null || group == null) return true;
            bool live;
            try { live = group.HasLiveProcesses; }
            catch (Win32Exception) { live = true; }
            if (!live) return true;
            return Ask("通过「启动并加速」打开的游戏仍在运行。断开会同时结束这些游戏，确定断开？", "断开线路", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        // ---------------------------------------------------------------- updates

        Task RestartForUpdate()
        {
            return RestartForUpdateAsync();
        }

        /// <summary>The updater may restart only while nothing runs: no action, no game session, no line.</summary>
        bool CanRestartForUpdate()
        {
            return !busy && !launchingGame && !importingLines && processSession == null &&
                (snapshot == null || !snapshot.Profiles.Any(x => x.Running));
        }
    }
}
