/*
 * Drives the selected line's latency probe, connecting and disconnecting it (as a plain tunnel or
 * as a per-program game session), and importing lines from a WireGuard config file or from pasted
 * or loaded line codes. The flags busy, probing, importingLines, launchingGame, preview and
 * exiting are shared re-entrancy guards. Each long operation sets its flag, does its work through
 * Task.Run, clears the flag in finally and then awaits Poll to resync the view.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZaldeVia {
    internal sealed partial class DesktopApp {
        /// <summary>
        /// Probes at most once per line every 6 seconds, and latencyAt is stamped before the probe
        /// starts, so a slow or failed probe still counts toward that window.
        /// </summary>
        async Task RefreshLatencyAsync() {
            if (preview || busy || exiting || probing) return;
            Profile p = Selected;
            if (p == null || !p.Running) { ClearLatency(); RenderLatency(); return; }
            // For the same line, a refresh 5 seconds after the last one returns here, while one at
            // 7 seconds probes again.
            if (latencyName == p.Name && (DateTime.UtcNow - latencyAt).TotalSeconds < 6) return;
            string name = p.Name;
            // The version is captured so that a probe invalidated while it was awaiting can be
            // detected by the check after the await.
            int version = latencyVersion;
            // The old result is kept only for the same line, so another line's latency is never
            // shown for this one.
            if (latencyName != name) latency = null;
            latencyName = name;
            latencyAt = DateTime.UtcNow;
            probing = true;
            try {
                // When this line owns the game session, a placeholder result is shown and no
                // measurement is made.
                if (processSession != null && processProfile == name) {
                    latency = new LatencyResult { Text = "—", Target = "游戏模式暂不提供延迟测量" };
                    RenderLatency(); return;
                }
                // Managed lines are measured on the embedded engine's adapter, whose name is
                // derived from the profile name; other lines are measured on the profile name
                // itself.
                string adapter = EmbeddedWireGuard.IsManaged(p) ? EmbeddedWireGuard.AdapterName(p.Name) : p.Name;
                LatencyResult result = await Task.Run(() => Latency.Measure(adapter));
                // State may have changed during the await, so the result is dropped if the app is
                // exiting or busy, the version was bumped, or the selection changed or stopped
                // running.
                if (exiting || busy || version != latencyVersion || Selected == null || Selected.Name != name || !Selected.Running) return;
                latency = result; RenderLatency();
            }
            finally { probing = false; }
        }
        /// <summary>
        /// fromLaunch lets the game-launch path get past the launchingGame guard; the &amp;&amp;
        /// binds before the ||.
        /// </summary>
        async Task ToggleSelectedAsync(bool fromLaunch = false) {
            if (busy || importingLines || launchingGame && !fromLaunch || preview || Selected == null) return;
            Profile p = Selected;
            // The action is a stop if the line is running or if it owns the game session.
            bool stop = p.Running || processSession != null && processProfile == p.Name;
            // Declining the confirmation returns before any state is touched.
            if (stop && processProfile == p.Name && !ConfirmStopGameGroup()) return;
            busy = true; notice = ""; ClearLatency(); Render();
            Log((stop ? "正在断开：" : "正在连接：") + p.Name + "。");
            try {
                // Program mode needs a managed line, and the rule paths are resolved on the UI
                // thread before any background work.
                if (!stop && prefs.ConnectionMode == "programs") {
                    if (!EmbeddedWireGuard.IsManaged(p))
                        throw new InvalidOperationException("指定程序模式需要内置引擎线路，请先从线路菜单迁移。");
                    string[] rules = ApplicationGroups.ResolvePaths(prefs.Applications, true);
                    if (!ProcessRouting.DriverInstalled) {
                        notice = "首次使用，正在准备网络组件。网络可能短暂重连。";
                        SetNotice();
                    }
                    // Preparation fails if any profile in the snapshot is running, and a non-empty
                    // setup issue is turned into an error.
                    await Task.Run(delegate {
                        if (Core.ReadSnapshot().Profiles.Any(x => x.Running))
                            throw new InvalidOperationException("请先断开其他线路再启用新版游戏模式。");
                        EmbeddedWireGuard.EnsureRuntime();
                        ProcessRouting.EnsureRuntime();
                        ProcessPrerequisites.Ensure();
                        string issue = ProcessRouting.GetSetupIssue();
                        if (issue != "") throw new InvalidOperationException(issue);
                    });
                    // The session starts only after preparation has succeeded.
                    await Task.Run(() => StartProgramSession(p, rules));
                } else {
                    // When stopping the line that owns the game session (or any line, when a
                    // session taken over after a restart named none), the session is ended
                    // instead of calling Core.Stop.
                    Action operation = stop ? (Action)(() => { if (processSession != null && (processProfile == null || processProfile == p.Name)) StopProgramSession(); else Core.Stop(p); }) : () => Core.Start(p);
                    await Task.Run(operation);
                }
                // The message is chosen after the operation, when a non-null processSession means
                // the game session is now active.
                Log(stop ? "隧道已停止。" : processSession != null ? "游戏线路已连接。" : "线路已启动，正在确认连接。");
            }
            catch (Exception ex) { Error(ex); } finally { busy = false; }
            // Poll runs even after an error, so the view reflects the real state.
            await Poll(); }
        async Task ImportAsync() {
            if (busy || launchingGame || importingLines || preview) return;
            fromTray = false;
            importingLines = true;
            try {
                Window choice = ImportChoiceDialog();
                // The dialog's Tag holds a bool that chooses between the line-code dialog and a
                // config file.
                if (choice.ShowDialog() != true) return;
                if ((bool)choice.Tag) await ImportCodeDialog(null);
                else await ImportStandardConfiguration();
            } finally { importingLines = false; Render(); }
        }
        async Task ImportStandardConfiguration() {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "导入线路配置", Filter = "WireGuard 配置 (*.conf)|*.conf", CheckFileExists = true };
            if (dialog.ShowDialog(window) != true) return;
            busy = true; notice = ""; Render();
            try {
                // The name returned by the import becomes the selection and is saved to prefs.
                string name = await Task.Run(() => Core.Import(dialog.FileName));
                selectedName = name; prefs.Selected = name; SavePrefs();
                Get<ListBox>("ProfileList").Tag = null; Page("Home"); Log("已导入线路：" + name + "。");
            }
            catch (Exception ex) { Error(ex); } finally { busy = false; }
            await Poll();
        }
        async Task ImportCodeDialog(string previewOutput) {
            Window d = Window(window, "导入网络线路码", "线路码不再直接暴露服务节点；导入后会更名为线路。", 560, 430, false);
            Grid root = Page(d);
            Rect(root, "#FFFFFF", "#DDE5F2", 4);
            TextBlock status = Text("", 0, 20, 520, 44, "#E04D5F", 12); root.Children.Add(status);
            TextBox input = Multi(16, 16, 512, 296, "粘贴普通线路或专用线路，可一次导入多条"); root.Children.Add(input);
            Button file = Btn("从文件导入", 108, 328, 132, 36, -1, "#FFFFFF", "#315EEF", 13); root.Children.Add(file);
            file.Click += delegate {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "打开专用线路文件", Filter = "专用线路文件 (*.jnet)|*.jnet|线路码文本 (*.txt)|*.txt", CheckFileExists = true };
                if (dlg.ShowDialog(d) != true) return;
                try {
                    var info = new FileInfo(dlg.FileName);
                    // The size is checked before reading and checked again on the bytes actually
                    // read, in case the file changed between the two steps.
                    if (info.Length > LineCodes.MaximumBatchBytes) throw new InvalidOperationException("线路文件过大，请分批导入。");
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    try {
                        if (bytes.Length > LineCodes.MaximumBatchBytes) throw new InvalidOperationException("线路文件过大，请分批导入。");
                        // The strict decoder throws on invalid UTF-8, and the error is shown in
                        // the status line. The BOM is stripped, and the buffer is cleared in
                        // finally.
                        input.Text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                    } finally { Array.Clear(bytes, 0, bytes.Length); }
                } catch (Exception ex) { status.Text = SafeError(ex); }
            };
            Button save = Btn("保存线路", 300, 390, 116, 36, -1, "#315EEF", "", 13, true); root.Children.Add(save);
            Button cancel = Btn("取消", 428, 390, 104, 36); root.Children.Add(cancel);
            // While working is true, Save ignores clicks and the Closing handler cancels any
            // attempt to close the dialog.
            bool working = false;
            d.Closing += delegate(object sender, CancelEventArgs e) { if (working) e.Cancel = true; };
            save.Click += async delegate(object sender, RoutedEventArgs args) {
                if (working) return;
                working = true; busy = true; save.IsEnabled = false; file.IsEnabled = false; input.IsReadOnly = true;
                status.Text = "正在验证并导入线路…";
                Render();
                try {
                    string text = input.Text;
                    // Parsing and importing run off the UI thread and produce the imported entries
                    // and a duplicate count.
                    LineCodeImportPlan plan = await Task.Run(() => {
                        var candidates = LineCodes.ReadBatch(text);
                        return EmbeddedWireGuard.ImportLineCodes(candidates);
                    });
                    if (plan.Entries.Count > 0) { selectedName = plan.Entries[0].Name; prefs.Selected = selectedName; }
                    // For example, 3 imported and 1 duplicate gives "已导入 3 条线路，跳过 1 条已有线路。".
                    notice = "已导入 " + plan.Entries.Count + " 条线路" + (plan.Duplicates > 0 ? "，跳过 " + plan.Duplicates + " 条已有线路" : "") + "。";
                    SavePrefs();
                    Get<ListBox>("ProfileList").Tag = null;
                    Log(notice);
                    // working must be false before DialogResult is set, because setting it closes
                    // the window and the Closing handler would otherwise cancel the close.
                    working = false;
                    d.DialogResult = true;
                }
                catch (Exception ex) { status.Text = SafeError(ex); }
                finally { working = false; busy = false; save.IsEnabled = true; file.IsEnabled = true; input.IsReadOnly = false; Render(); }
            };
            // Poll runs only when the import succeeded.
            if (d.ShowDialog() == true) await Poll();
        }
    }
}
