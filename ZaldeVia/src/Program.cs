/*
 * Entry point that picks a mode from the command line. Self-test and render-preview run at once.
 * Other accepted modes require administrator rights: without them the program relaunches itself
 * elevated and exits. Once elevated, it runs one of the integration tests, writes a
 * component-preparation report, or opens the desktop app behind a per-session mutex. Errors are
 * written to a file for the self-test and preview-render modes and shown in a message box
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace ZaldeVia
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // These two modes run before the elevation check, so they work without
                // administrator rights.
                if (args.Length == 2 && args[0] == "--self-test") return Tests.Run(args[1]);
                if (args.Length == 2 && args[0] == "--render-preview")
                {
                    new DesktopApp(true).RenderPreview(Path.GetFullPath(args[1]));
                    return 0;
                }
                bool disposableIntegration = args.Length == 2 && args[0] == "--integration-test";
                bool layeredIntegration = args.Length == 2 && args[0] == "--layered-integration-test";
                bool jobIntegration = args.Length == 2 && args[0] == "--job-integration-test";
                bool prepareComponents = args.Length == 2 && args[0] == "--prepare-components";
                // Accepted only with exactly 32 lowercase hex characters; anything else counts as
                // an unknown argument.
                bool managedStart = args.Length == 2 && args[0] == "--managed-start" && Regex.IsMatch(args[1], "\\A[0-9a-f]{32}\\z");
                bool previewOnly = args.Length == 1 && args[0] == "--preview";
                // Any unrecognised argument set exits with code 2 and shows nothing.
                if (args.Length > 0 && !previewOnly && !disposableIntegration && !prepareComponents && !layeredIntegration && !jobIntegration && !managedStart) return 2;
                if (!previewOnly && !Core.Admin)
                {
                    try
                    {
                        // Only the test and preparation modes forward their argument, with the
                        // path made absolute and quoted. Other modes relaunch with no arguments.
                        Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas", Arguments = (disposableIntegration || prepareComponents || layeredIntegration || jobIntegration) ? args[0] + " " + Core.Quote(Path.GetFullPath(args[1])) : "", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                        return 0;
                    }
                    catch (System.ComponentModel.Win32Exception error)
                    {
                        // Error code 1223 picks the first message; any other failure to elevate
                        // picks the second. Both exit with 1.
                        MessageBox.Show(error.NativeErrorCode == 1223 ? "需要管理员授权才能添加线路和管理连接。当前连接未改变。" : "无法请求管理员权限，请右键选择「以管理员身份运行」。", "elvivel");
                        return 1;
                    }
                }
                if (disposableIntegration) return Integration.Run(Path.GetFullPath(args[1]));
                if (layeredIntegration) return LayeredIntegration.Run(Path.GetFullPath(args[1]));
                if (jobIntegration) return ApplicationJobIntegration.Run(Path.GetFullPath(args[1]));
                if (prepareComponents)
                {
                    StringBuilder report = new StringBuilder();
                    try
                    {
                        // Each step appends a PASS line only after it succeeds, so a FAIL report
                        // shows how far preparation got.
                        report.AppendLine("ZaldeVia 1.5.4 component preparation; administrator=" + Core.Admin);
                        EmbeddedWireGuard.EnsureRuntime();
                        report.AppendLine("PASS embedded runtime installed and verified");
                        ProcessRouting.EnsureRuntime();
                        ProcessRouting.VerifyPayload(ProcessRouting.EngineDirectory);
                        report.AppendLine("PASS process runtime installed, reopened and verified");
                        report.AppendLine("Process driver installed=" + ProcessRouting.DriverInstalled);
                        report.AppendLine("No driver was installed and no tunnel, route or DNS was activated.");
                        // The report is written to the path from args[1], and the exit code (0 or
                        // 1) mirrors success.
                        File.WriteAllText(Path.GetFullPath(args[1]), report.ToString(), Encoding.UTF8);
                        return 0;
                    }
                    catch (Exception error)
                    {
                        report.AppendLine("FAIL " + error);
                        File.WriteAllText(Path.GetFullPath(args[1]), report.ToString(), Encoding.UTF8);
                        return 1;
                    }
                }
                bool created;
                // The Local\ prefix scopes the mutex to the current session. Preview uses its own
                // name, so a preview and a normal instance can run side by side.
                using (Mutex guard = new Mutex(true, @"Local\ZaldeVia_1_0" + (previewOnly ? "_Preview" : ""), out created))
                {
                    if (!created)
                    {
                        MessageBox.Show("杰克网络已在运行，请从系统托盘打开窗口。", "elvivel");
                        return 0;
                    }
                    new DesktopApp(previewOnly).Run();
                    // Released only after the app's Run returns; an exception skips this, and
                    // disposal then closes the handle.
                    guard.ReleaseMutex();
                }
                return 0;
            }
            catch (Exception exception)
            {
                if (args.Length == 2 && args[0] == "--self-test")
                {
                    // This mode writes only the exception type name, to args[1] as given rather
                    // than as a full path.
                    File.WriteAllText(args[1], "FAIL: " + exception.GetType().Name, Encoding.UTF8);
                    return 1;
                }
                if (args.Length == 2 && args[0] == "--render-preview")
                {
                    File.WriteAllText(args[1] + ".error.txt", exception.ToString(), Encoding.UTF8);
                    return 1;
                }
                MessageBox.Show("程序无法继续运行（" + exception.GetType().Name + "）。请确认 Windows 已启用 .NET Framework 4.8，并查看随附说明。", "elvivel", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// Holds a root path and its member entries.
    /// </summary>
    sealed class ApplicationGroup
    {
        public readonly string RootPath;
        public readonly string[] Members;

        internal ApplicationGroup(string rootPath, System.Collections.Generic.IEnumerable<string> members)
        {
            RootPath = rootPath;
            // ToArray copies the members, so later changes to the source sequence do not affect
            // this group.
            Members = members.ToArray();
        }

    }
}
