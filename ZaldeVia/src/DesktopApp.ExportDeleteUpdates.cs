/*
 * Exports a profile's configuration to a file the user picks, removes a local line and its saved
 * preference entries, and checks for, downloads and stages signed updates. The busy and preview
 * fields block profile actions from overlapping, while exiting, updateChecking, updateDownloading
 * and updateRestarting gate the update paths. CheckUpdates fills offeredUpdate, offeredEnvelope
 * and updateReady, and UpdateClick reads them. UpdateClick runs a manual check when nothing is on
 * offer, then downloads, installs and records the pending version under a system-wide mutex before
 * calling RestartForUpdate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZaldeVia {
    internal sealed partial class DesktopApp {
        public async Task ExportConfigAsync(Profile p) {
            if (busy || preview) return;
            // busy is set before the first await and cleared in finally, so an early return, a
            // cancelled dialog or an exception still re-enables the UI.
            busy=true; Render();
            try {
                // When Source returns null the method returns here, and finally still clears busy.
                string content = Source(p); if (content == null) return;
                var save = new Microsoft.Win32.SaveFileDialog(){ Title="导出配置（文件包含连接密钥）", FileName=p.Name+".conf", Filter="WireGuard 配置 (*.conf)|*.conf", AddExtension=true, DefaultExt=".conf", OverwritePrompt=true };
                // ShowDialog returns a nullable bool, so both a null and a false result count as a
                // cancel.
                if (save.ShowDialog(window) != true) return;
                await Task.Run(()=>File.WriteAllText(save.FileName, content)); Log("已导出线路："+p.Name+"。");
            } catch (Exception exception) { Error(exception); } finally { busy=false; Render(); }
        }

        public async Task DeleteLineAsync(Profile p) {
            if (busy || preview) return;
            fromTray=false;
            if (MessageBox.Show(window, "删除线路「"+Label(p.Name)+"」及本机保存的配置？此操作不会修改服务器。", "删除线路", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)!=MessageBoxResult.Yes) return;
            busy=true; Render();
            try {
                // Deletion runs on a worker thread. If it throws, the preference list is left
                // unchanged because the removal steps below are skipped.
                await Task.Run(()=>Management.Delete(p));
                // Removes every entry with a matching name, so duplicates go as well.
                prefs.Lines.RemoveAll(delegate(LineInfo x){ return x.Name==p.Name; });
                SavePrefs();
                selectedName=null;
                ClearLatency();
                Get<ListBox>("ProfileList").Tag=null;
                Log("已删除本机线路："+p.Name+"。");
            } catch (Exception exception) { Error(exception); } finally { busy=false; }
            // Runs after both a successful and a failed deletion, but not when the user answers
            // No.
            await Poll();
        }

        private async void UpdateButton_Click(object sender,RoutedEventArgs e) { await UpdateClick(); }
        private async void UpdateMenuItem_Click(object sender,RoutedEventArgs e) { await UpdateClick(); }

        private async void UpdateTimer_Tick(object sender,EventArgs e) {
            // Whatever the first interval was, every tick after this one comes four hours later.
            updateTimer.Interval=TimeSpan.FromHours(4);
            await CheckUpdates(false);
        }

        public async Task CheckUpdates(bool manual) {
            // Skips the check while another check, a download or a restart is in progress, or
            // while the app is exiting.
            if (preview || exiting || updateChecking || updateDownloading || updateRestarting) return;
            updateChecking=true;
            updateMessage="正在检查更新…";
            RenderUpdates();
            try {
                // Fetching, signature verification and state loading stay off the UI thread. The
                // raw envelope is returned as well, so the download step can verify the same
                // envelope again.
                Tuple<string,Updates.Release,bool> result=await Task.Run(delegate {
                    string envelope=Updates.UpdateNetwork.Feed();
                    var release=Updates.UpdatePolicy.Verify(envelope,Updates.UpdatePolicy.PublicKey(),DateTime.UtcNow,true);
                    // When the update root folder does not exist, a fresh state is used for the
                    // version comparison.
                    var state=Directory.Exists(Updates.UpdatePolicy.Root)?Updates.UpdateFiles.LoadState():new Updates.UpdateState();
                    return new Tuple<string,Updates.Release,bool>(envelope,release,Updates.UpdatePolicy.IsNewer(release,RoutingRuntimeVersion.Current,state));
                });
                if (exiting) return;
                if (result.Item3) {
                    offeredEnvelope=result.Item1;
                    offeredUpdate=result.Item2;
                    // Ready only when this is a managed client and the saved pending version
                    // equals the offered version, meaning the update was already staged.
                    updateReady=ManagedClient && Updates.UpdateFiles.LoadState().pending==offeredUpdate.version;
                    updateMessage=updateReady?"更新已准备好，退出游戏并断开线路后即可重启更新。":"发现新版本 "+offeredUpdate.version+"。";
                } else {
                    offeredUpdate=null;
                    offeredEnvelope=null;
                    updateReady=false;
                    updateMessage="当前已是最新版本。";
                }
            } catch (Exception) {
                updateMessage="暂时无法检查更新，可稍后重试。";
                if (manual) Log("更新检查暂未完成，当前连接保持。");
            } finally {
                updateChecking=false;
                if (!exiting) RenderUpdates();
            }
        }

        public async Task UpdateClick() {
            if (preview || exiting || updateChecking || updateDownloading || updateRestarting) return;
            if (offeredUpdate==null) {
                await CheckUpdates(true);
                if (offeredUpdate==null) return;
            }
            if (!ManagedClient) {
                MessageBox.Show(window,"当前是文件夹版本，请先使用官网的单文件版本。已有线路与设置会保留。","更新杰克网络");
                return;
            }
            // A staged update skips the dialog and goes straight to restart.
            if (updateReady) { await RestartForUpdate(); return; }
            var dialog=Dialog("发现新版本",390); dialog.Width=430;
            StackPanel panel; dialog.Content=panel=new StackPanel(){Margin=new Thickness(22)};
            panel.Children.Add(new TextBlock(){Text="elvivel "+offeredUpdate.version,FontSize=20,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
            panel.Children.Add(new ScrollViewer(){MaxHeight=180,Content=new TextBlock(){Text=offeredUpdate.notes,TextWrapping=TextWrapping.Wrap,LineHeight=22}});
            panel.Children.Add(new TextBlock(){Text="下载完成后自动更新并重启。游戏或线路仍在运行时会等待，不会强制断开。",TextWrapping=TextWrapping.Wrap,Foreground=Brush("TextSecondary"),Margin=new Thickness(0,16,0,16)});
            StackPanel buttons; panel.Children.Add(buttons=new StackPanel(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right});
            var later=new Button(){Content="稍后",Margin=new Thickness(0,0,10,0)}; var install=new Button(){Content="下载并更新"};
            buttons.Children.Add(later); buttons.Children.Add(install);
            // Setting DialogResult closes the dialog. Closing the window any other way gives a
            // result other than true, so nothing is downloaded.
            later.Click+=delegate { dialog.DialogResult=false; }; install.Click+=delegate { dialog.DialogResult=true; };
            if (dialog.ShowDialog()!=true) return;
            updateDownloading=true;
            updateMessage="正在下载更新…";
            RenderUpdates();
            // The worker uses these local copies, so a later check that replaces the fields cannot
            // change what gets installed.
            var release=offeredUpdate;
            var envelope=offeredEnvelope;
            try {
                await Task.Run(delegate {
                    using (var updateLock=new Mutex(false,"Global\\ZaldeVia_Client_Update_v1")) {
                        bool locked=false;
                        try {
                            // WaitOne(0) tries to take the mutex without waiting. An abandoned
                            // mutex still passes ownership to this thread, so it counts as locked.
                            try { locked=updateLock.WaitOne(0); } catch (AbandonedMutexException) {locked=true;}
                            if (!locked) throw new IOException("另一个更新任务正在运行。");
                            Updates.UpdateFiles.Initialize();
                            var state=Updates.UpdateFiles.LoadState();
                            // Compares again against freshly loaded state, so a version staged in
                            // the meantime makes this offer invalid.
                            if (!Updates.UpdatePolicy.IsNewer(release,RoutingRuntimeVersion.Current,state)) throw new InvalidDataException("更新已失效。");
                            // Verifies the envelope again against the current time before any file
                            // is used.
                            var current=Updates.UpdatePolicy.Verify(envelope,Updates.UpdatePolicy.PublicKey(),DateTime.UtcNow,true);
                            string archive=Path.Combine(Updates.UpdatePolicy.Root,"downloads",current.version+".zip");
                            // An existing archive is reused only if its length and SHA-256 both
                            // match. For example, a partial file with a shorter length is
                            // downloaded again.
                            if (!File.Exists(archive) || new FileInfo(archive).Length!=current.size || Updates.UpdatePolicy.Hash(archive)!=current.sha256)
                                Updates.UpdateNetwork.Download(current,archive,delegate(int percent){ window.Dispatcher.BeginInvoke(new Action(delegate { if(!exiting && updateDownloading){updateMessage="正在下载更新 "+percent+"%";RenderUpdates();}})); });
                            Updates.UpdateFiles.Install(archive,envelope,current);
                            // pending is the value checked by CheckUpdates. highestRevision keeps
                            // the larger value: a stored 7 stays 7 when this revision is 5.
                            state.pending=current.version;
                            state.highestRevision=Math.Max(state.highestRevision,current.revision);
                            Updates.UpdateFiles.SaveState(state);
                            File.Delete(archive);
                        } finally { if (locked) updateLock.ReleaseMutex(); }
                    }
                });
                updateReady=true;
                updateMessage="更新已准备好，退出游戏并断开线路后即可重启更新。";
                Log("新版本已下载并校验。");
            } catch (Exception) {
                updateMessage="更新未完成，当前版本可继续使用，请稍后重试。";
                Log("更新未完成，未改变当前连接。");
            } finally {
                updateDownloading=false;
                if (!exiting) RenderUpdates();
            }
            // Runs only after finally has cleared updateDownloading.
            if (updateReady && !exiting) await RestartForUpdate();
        }
    }
}
