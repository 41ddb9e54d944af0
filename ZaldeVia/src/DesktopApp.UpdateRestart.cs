/*
 * Restarts the app into a staged update: when an update is ready and nothing is running, it trusts
 * the launcher, starts it with --apply from the update root, saves the window bounds and closes
 * the window. Otherwise it sets a status message and re-renders.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;

namespace ZaldeVia
{
    internal sealed partial class DesktopApp
    {
        async Task RestartForUpdateAsync()
        {
            // Ignores calls while a restart is underway, during exit, or before an update is
            // ready.
            if (updateRestarting || exiting || !updateReady) return;
            try
            {
                if (!CanRestartForUpdate())
                {
                    updateMessage = "更新已就绪，请退出游戏并断开线路后点击「重启并更新」。";
                    RenderUpdates();
                    return;
                }

                // The flags are set before rendering so the UI shows the busy state during the
                // background check.
                updateRestarting = true;
                busy = true;
                Render();
                RenderUpdates();

                // Runs on a worker thread; true only if no profile is running and no services are
                // running.
                var stopped = await Task.Run(delegate
                {
                    return !Core.ReadSnapshot().Profiles.Any(p => p.Running)
                        && !Updates.UpdateActivity.ServicesRunning();
                });
                if (!stopped)
                {
                    updateMessage = "线路仍在运行，已推迟更新。";
                    // The finally block still runs, clearing the flags and re-rendering with this
                    // message.
                    return;
                }

                Updates.UpdateFiles.Trust(Updates.UpdatePolicy.Launcher);
                var startInfo = new ProcessStartInfo(Updates.UpdatePolicy.Launcher, "--apply");
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = Updates.UpdatePolicy.Root;
                Process.Start(startInfo);
                // Set before closing so the finally block skips rendering a closing window.
                exiting = true;
                SaveBounds();
                window.Close();
            }
            catch (Exception)
            {
                // If the failure comes before exiting is set, the app stays open and finally
                // re-renders this message.
                updateMessage = "暂时无法重启更新，请退出程序后重新打开。";
            }
            finally
            {
                updateRestarting = false;
                busy = false;
                if (!exiting) { Render(); RenderUpdates(); }
            }
        }
    }
}
