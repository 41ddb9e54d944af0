/*
 * Runs UI regression checks and reports each result through the check callback as a pass flag and
 * a description, instead of stopping at the first failure. It loads the embedded main-window
 * markup and renders the profile list under a dark and a light background brush, with the list
 * enabled and disabled, sampling one pixel to confirm the colour. It then exercises UiPrivacy.Text
 * and RoutingStatusPresentation on a single RoutingSessionStatus that is changed step by step, so
 * those checks depend on their order. It also scans the raw markup and the help text for required
 * and forbidden words, and finally drives a real DesktopApp through reflection to watch its notice
 * panel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZaldeVia {
    internal static class UiThemeTests {
        /// <summary>
        /// A failing condition is only reported, but a missing resource, a missing named element or
        /// a bad cast throws and ends the run.
        /// </summary>
        internal static void Run(Action<bool, string> check) {
            // The resource name has no namespace prefix, so it must match the manifest name
            // exactly, or the stream is null and the load throws.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml");
            Window window;
            try {
                // The window is built from markup without being shown, and the stream is disposed
                // even when parsing fails.
                window = (Window)XamlReader.Load(stream);
            } finally {
                if (stream != null) {
                    stream.Dispose();
                }
            }
            // Relies on elements named ProfileList in the markup; if the element is not a ListBox,
            // the cast throws.
            var list = (ListBox)window.FindName("ProfileList");
            var root = (FrameworkElement)window.Content;
            list.Items.Add(new ListBoxItem { Content = "KR-TEST" });
            foreach (bool dark in new bool[] { true, false }) {
                // Replacing the WindowBg entry in the window's resources is how the theme is
                // switched here, and the sampled pixel must match this exact colour.
                Color expected = dark ? Color.FromRgb(25, 27, 31) : Color.FromRgb(245, 246, 248);
                window.Resources["WindowBg"] = new SolidColorBrush(expected);
                // The enabled state alternates twice, so each state is rendered after a change
                // from the other one, which catches a background that sticks after disabling or
                // re-enabling.
                foreach (bool enabled in new bool[] { true, false, true, false }) {
                    list.IsEnabled = enabled;
                    // Without measure and arrange, the detached tree would have no size and the
                    // render would capture nothing useful.
                    root.Measure(new Size(440, 600));
                    root.Arrange(new Rect(0, 0, 440, 600));
                    root.UpdateLayout();
                    // At 96 DPI one bitmap pixel equals one device-independent unit. Pbgra32
                    // stores bytes as blue, green, red, alpha, which is why the check below
                    // compares pixel[0] with the blue channel.
                    var bitmap = new RenderTargetBitmap(400, 260, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(list);
                    var pixel = new byte[4];
                    // Copies the single pixel at x 100, y 160, with a stride of 4 bytes for one
                    // pixel. Because the format is premultiplied, the colour bytes equal the brush
                    // only when alpha is 255, so a translucent background fails.
                    bitmap.CopyPixels(new Int32Rect(100, 160, 1, 1), pixel, 4, 0);
                    check(pixel[0] == expected.B && pixel[1] == expected.G && pixel[2] == expected.R && pixel[3] == 255,
                        "list background keeps its " + (dark ? "dark" : "light") + " theme when " + (enabled ? "enabled" : "disabled"));
                }
            }
            check(list.Template != null,
                "profile list owns a theme-independent template instead of the system disabled-state template");
            // Each IPv4 address, including a trailing colon and port, becomes the same
            // placeholder, so two addresses give two placeholders and the separator text is kept.
            check(UiPrivacy.Text("Endpoint 198.51.100.5:51820 / 203.0.113.7") ==
                    "Endpoint [网络地址] / [网络地址]",
                "user-visible logs and notices redact IPv4 endpoints including their ports");
            // A three-part version such as 1.5.0 must not be taken for an address, and plain
            // numbers and units must pass through unchanged.
            check(UiPrivacy.Text("KR-PC01 1.5.0 123 MB") == "KR-PC01 1.5.0 123 MB",
                "privacy filtering preserves normal names versions and counters");
            // The markup is read a second time as text because the first stream was already
            // disposed after loading.
            Stream markup = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml");
            string xaml;
            try {
                using (var reader = new StreamReader(markup)) {
                    xaml = reader.ReadToEnd();
                }
            } finally {
                if (markup != null) {
                    markup.Dispose();
                }
            }
            // Neither the Chinese field label nor the English word may appear anywhere in the
            // markup text, including attribute values.
            check(!xaml.Contains("入口地址") && !xaml.Contains("Endpoint"),
                "shipped visual markup contains no entrance address field or configured endpoint");
            // This one status object is reused by every following presentation check, and each
            // step changes only some fields, so ProbeFailures stays 3 through the suspended and
            // failed phases.
            var probed = new RoutingSessionStatus {
                Phase = "ready",
                ProbeFailures = 1,
                Message = "线路探测暂未通过，游戏连接保持，正在复测。"
            };
            // In the ready phase with one probe failure, the status counts as a warning, not a
            // pause; it gets its own state text and still allows launch.
            check(RoutingStatusPresentation.IsProbeWarning(probed) &&
                            !RoutingStatusPresentation.IsPaused(probed) &&
                            RoutingStatusPresentation.StateText(probed) == "探测待确认" &&
                            RoutingStatusPresentation.CanLaunch(probed),
                    "public probe warning remains ready and does not label or disable game routing as paused");
            check(RoutingStatusPresentation.Notice(probed) == probed.Message,
                "probe warning uses the current diagnostic notice");
            // A higher failure count changes nothing: the warning still allows launch, so there is
            // no count threshold that disables games.
            probed.ProbeFailures = 3;
            check(RoutingStatusPresentation.IsProbeWarning(probed) &&
                            RoutingStatusPresentation.CanLaunch(probed),
                    "repeated public probe failures remain a warning without disabling an otherwise ready game job");
            // The suspended phase wins over the nonzero probe failure count: the status is paused,
            // no longer a warning, and launch is blocked.
            probed.Phase = "suspended";
            probed.Message = "接口异常，游戏流量已暂停。";
            check(RoutingStatusPresentation.IsPaused(probed) &&
                            !RoutingStatusPresentation.IsProbeWarning(probed) &&
                            !RoutingStatusPresentation.CanLaunch(probed) &&
                            RoutingStatusPresentation.StateText(probed) == "游戏已暂停",
                    "critical routing suspension stays distinct and prevents new launches");
            // Failed keeps the suspended message and failure count but must still read as paused
            // and block launch.
            probed.Phase = "failed";
            check(RoutingStatusPresentation.IsPaused(probed) &&
                            !RoutingStatusPresentation.CanLaunch(probed),
                    "failed routing cannot be rendered as a ready probe warning");
            // All three fields are reset. Notice must return an empty string rather than the
            // recovery message, and StateText must return null.
            probed.Phase = "ready";
            probed.ProbeFailures = 0;
            probed.Message = "原线路已恢复。";
            check(!RoutingStatusPresentation.IsPaused(probed) &&
                            !RoutingStatusPresentation.IsProbeWarning(probed) &&
                            RoutingStatusPresentation.StateText(probed) == null &&
                            RoutingStatusPresentation.Notice(probed) == "" &&
                            RoutingStatusPresentation.CanLaunch(probed),
                    "recovery clears the prior warning or pause presentation without retaining a stale service notice");
            // Only the phase changes from the recovered state, so a starting phase alone is enough
            // to block launch and suppress the notice.
            probed.Phase = "starting";
            check(!RoutingStatusPresentation.CanLaunch(probed) &&
                            RoutingStatusPresentation.Notice(probed) == "",
                "initializing routing cannot launch or inherit an old diagnostic warning");
            // A null status must not throw and must yield no pause, a null state text and an empty
            // notice.
            check(!RoutingStatusPresentation.IsPaused(null) &&
                            RoutingStatusPresentation.StateText(null) == null &&
                            RoutingStatusPresentation.Notice(null) == "",
                "detached routing has no stale pause or diagnostic presentation");
            // The exact version label is checked in the markup text, so changing that label means
            // changing this check too.
            check(xaml.Contains("版本 1.5.7"),
                "about dialog identifies the 1.5.7 user release");
            // The markup must not carry the test or preview labels, and the help text must not
            // contain any of the four listed technical terms.
            check(!xaml.Contains("测试版") && !xaml.Contains("预览版") &&
                  !"开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("DPAPI") &&
                  !"开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("NDIS") &&
                  !"开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("ACK") &&
                  !"开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("Job"),
                  "customer help and about screens do not expose test labels or implementation commentary");
            // The same help text must keep all five listed phrases; removing any one of them fails
            // this single combined check.
            check("开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("管理员") &&
                  "开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("短暂影响网络") &&
                  "开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("全局模式") &&
                  "开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("启动并加速") &&
                  "开始使用\n点击 ＋，导入收到的线路码或 WireGuard 配置，选择线路后点击连接。每台电脑请使用各自的线路配置。\n\n游戏模式\n在连接模式中添加游戏启动器或游戏程序。先正常退出已打开的启动器，再通过主页的「启动并加速」打开游戏。更改程序列表后，请断开重连。\n\n连接范围\n全局模式会接管配置指定的网络流量。游戏模式主要处理已添加的程序；开启韩国网络选项后，其他应用访问相关目标时也会使用线路。部分域名查询同样依赖线路。\n\n首次使用\n允许 Windows 管理员授权，程序会自动准备连接组件。首次准备可能短暂影响网络，请在能直接操作电脑时进行；如提示重启，请保存工作后重启电脑。无需单独打开其他网络客户端。\n\n保持连接\n关闭窗口会收起到系统托盘并保持连接。需要停止时点击「断开」。退出程序前，请先正常退出游戏。\n\n遇到问题\n短暂的连接检查异常会自动复测。若游戏持续无法联网，先正常退出游戏，再断开并重新连接。仍无法使用时，在「运行记录」中点击「复制诊断」，将信息提供给客服。".Contains("复制诊断"),
                "customer guidance retains the actions and connection-scope information needed for informed operation");
            // NeedsRuntimeUpdate is false only when BackendVersion matches
            // RoutingRuntimeVersion.Current.
            var routing = new RoutingSessionStatus { Phase = "ready", BackendVersion = RoutingRuntimeVersion.Current };
            check(!RoutingStatusPresentation.NeedsRuntimeUpdate(routing),
                "current backend and client versions do not display an update warning");
            routing.BackendVersion = "1.5.3.0";
            check(RoutingStatusPresentation.NeedsRuntimeUpdate(routing),
                "a new user interface attached to the old backend cannot silently pretend the runtime fix is already active");
            // A missing version counts as outdated, the same as an older one.
            routing.BackendVersion = null;
            check(RoutingStatusPresentation.NeedsRuntimeUpdate(routing),
                "a legacy backend without version metadata requires an explicit disconnect and reconnect to finish upgrading");
            // The test window is closed before NoticeTransitions builds a DesktopApp with its own
            // window.
            window.Content = null;
            window.Close();
            NoticeTransitions(check);
        }
        /// <summary>
        /// Reaches the private fields window, displayedRoutingStatus and notice, and the private
        /// method SetNotice, by name. Renaming any of them makes this throw instead of reporting a
        /// failed check.
        /// </summary>
        private static void NoticeTransitions(Action<bool, string> check) {
            var app = new DesktopApp(true);
            Type type = typeof(DesktopApp);
            var window = (Window)type.GetField("window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
            FieldInfo status = type.GetField("displayedRoutingStatus", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo notice = type.GetField("notice", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo set = type.GetMethod("SetNotice", BindingFlags.Instance | BindingFlags.NonPublic);
            var text = (TextBlock)window.FindName("NoticeText");
            var panel = (Border)window.FindName("NoticePanel");
            try {
                var routing = new RoutingSessionStatus {
                    Phase = "suspended",
                    Message = "游戏流量已暂停。"
                };
                // SetNotice takes no arguments and reads its input from these fields, so the
                // status is set first and then the method is invoked.
                status.SetValue(app, routing);
                set.Invoke(app, null);
                check(text.Text == routing.Message && panel.Visibility == Visibility.Visible,
                    "actual notice control shows a critical routing pause");
                // The field holds the same object, so changing it in place is seen by the next
                // SetNotice call without storing it again.
                routing.Phase = "ready";
                routing.Message = "原线路已恢复。";
                set.Invoke(app, null);
                check(text.Text == "" && panel.Visibility == Visibility.Collapsed,
                    "actual recovery clears the former pause rather than leaving a stale reconnect notice");
                // A user-action notice is stored while the status is ready, then a probe failure
                // is added to see which of the two is shown.
                notice.SetValue(app, "诊断信息已复制。");
                routing.ProbeFailures = 1;
                routing.Message = "线路探测待确认，连接保持。";
                set.Invoke(app, null);
                check(text.Text == routing.Message,
                    "live probe warning takes precedence over an earlier user-action notice");
                // Clearing the probe failure must bring back the stored user notice, which shows
                // that the warning never overwrote the notice field.
                routing.ProbeFailures = 0;
                set.Invoke(app, null);
                check(text.Text == "诊断信息已复制。" && panel.Visibility == Visibility.Visible,
                    "probe recovery preserves unrelated user-action feedback while clearing its own warning");
            } finally {
                // The app window is closed even when a reflection call or a check throws.
                window.Close();
            }
        }
    }
}
