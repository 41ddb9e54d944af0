/*
 * Async command handlers for the desktop window: a dialog that imports line codes from pasted text
 * or a .jnet file, launching a game through the per-process routing session, an emergency stop of
 * that session, migrating a profile to the embedded engine, and editing a profile's configuration.
 * They share the window's busy, preview and in-progress flags. Each handler returns at once if
 * another operation holds them, sets them for its own work and clears them in a finally block.
 * Slow work runs on Task.Run, and most paths end with Poll to refresh state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;

namespace ZaldeVia
{
    internal sealed partial class DesktopApp
    {
    /// <summary>
    /// In preview mode the dialog is only saved to previewOutput, and the method returns without
    /// showing it, clearing input or polling.
    /// </summary>
    private async Task ImportDedicatedCodesDialog(string previewOutput) {
        var importDialog=Dialog("导入本程序专用线路码",470);
        importDialog.Width=520;
        var importRoot=new Grid{Margin=new Thickness(22)};
        importDialog.Content=importRoot;
        importRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        importRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        importRoot.RowDefinitions.Add(new RowDefinition());
        importRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        importRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        importRoot.Children.Add(new TextBlock{Text="导入本程序专用线路码",FontSize=20,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,12)});
        var intro=new TextBlock{Text="粘贴收到的线路码，每行一条；也可以打开 .jnet 文件批量导入。",TextWrapping=TextWrapping.Wrap,Foreground=Brush("TextSecondary"),Margin=new Thickness(0,0,0,12)};Grid.SetRow(intro,1);importRoot.Children.Add(intro);
        // Pasted text is capped at LineCodes.MaximumBatchBytes characters.
        var input=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=LineCodes.MaximumBatchBytes,FontSize=12,FontFamily=new FontFamily("Consolas, Microsoft YaHei UI")};Grid.SetRow(input,2);importRoot.Children.Add(input);
        var status=new TextBlock{Text="",TextWrapping=TextWrapping.Wrap,Foreground=Brush("Warning"),Margin=new Thickness(0,10,0,0)};Grid.SetRow(status,3);importRoot.Children.Add(status);
        var actions=new Grid{Margin=new Thickness(0,16,0,0)};Grid.SetRow(actions,4);importRoot.Children.Add(actions);
        var fileImport=new Button{Content="打开线路文件…",HorizontalAlignment=HorizontalAlignment.Left};actions.Children.Add(fileImport);
        var save=new Button{Content="验证并导入",MinWidth=100,HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(save);
        // Stays true while a file or batch import is running, so the Closing handler can cancel
        // closing until that task finishes.
        bool working=false;
        fileImport.Click+=async delegate{
            string path=ChooseFile("ZaldeVia 线路文件|*.jnet|所有文件|*.*","导入线路文件");
            if(path==null)return;
            // The chained assignment clears working and disables both buttons in one statement.
            // The finally block reverses it.
            working=fileImport.IsEnabled=save.IsEnabled=false;
            status.Foreground=Brush("TextSecondary");
            status.Text="正在读取文件…";
            // The file is read and imported off the UI thread. On success the dialog closes; on
            // failure it stays open and shows the message.
            try{Result r=await Task.Run(()=>EmbeddedWireGuard.ImportBundleFile(path));
                ShowImportResult(r);
                if(r.Ok)importDialog.Close();else{status.Foreground=Brush("Warning");status.Text=r.Message;}
            }catch(Exception ex){status.Foreground=Brush("Warning");status.Text=ex.Message.Replace("\r\n"," ").Replace("\n"," ");}finally{working=fileImport.IsEnabled=save.IsEnabled=true;}
        };
        importDialog.Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){if(working)e.Cancel=true;};
        save.Click+=async delegate{
            string raw=input.Text;
            // The first split treats each line or semicolon-separated piece as one code, trimming
            // entries and dropping blank ones.
            var codes=raw.Split(new[]{"\r\n","\n","\r",";"},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();
            // If the first split gives no codes or more than the batch limit, the text is split
            // again on a wider set of separators: spaces, commas, tabs and full-width punctuation.
            if(codes.Length<1||codes.Length>LineCodes.MaximumBatchItems)codes=raw.Split(new[]{"\r","\n",","," ",";","，","；","、","\t","='"},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();
            // The count is still out of range, so nothing is imported.
            if(codes.Length<1||codes.Length>LineCodes.MaximumBatchItems){status.Foreground=Brush("Warning");status.Text="请粘贴或打开至少一条、最多 1000 条线路码。";return;}
            working=save.IsEnabled=fileImport.IsEnabled=false;
            status.Foreground=Brush("TextSecondary");
            status.Text="正在解码、验证并加密码…";
            try{
                Result r=await Task.Run(()=>{
                    // A single code returns ImportLineCode's own result, so its specific message
                    // reaches the user.
                    if(codes.Length==1)return EmbeddedWireGuard.ImportLineCode(codes[0]);
                    // Several codes are imported one after another inside the same background
                    // task.
                    var results=codes.Select(EmbeddedWireGuard.ImportLineCode).ToArray();
                    // Duplicates are counted by matching the message prefix that ImportLineCode
                    // returns, so that wording must stay in step with it or they fall into the
                    // failed count.
                    int ok=results.Count(x=>x.Ok),same=results.Count(x=>x.Message.StartsWith("该线路已在列表中："));
                    // Ok is true when at least one code was new. For example, 5 codes with 3 new
                    // and 1 duplicate report 1 failed and close the dialog. If every code is a
                    // duplicate, Ok is false and the summary stays in the dialog.
                    return new Result{Ok=ok>0,Message="批量导入完成："+ok+" 条新增，"+same+" 条已存在，"+(results.Length-ok-same)+" 条失败。"};
                });
                ShowImportResult(r);
                if(r.Ok)importDialog.Close();else{status.Foreground=Brush("Warning");status.Text=r.Message;}
            }catch(Exception ex){status.Foreground=Brush("Warning");status.Text=ex.Message.Replace("\r\n"," ").Replace("\n"," ");}
            finally{working=save.IsEnabled=fileImport.IsEnabled=true;}
        };
        if(previewOutput!=null){SaveDialogPreview(importDialog,previewOutput);return;}
        importDialog.ShowDialog();
        // Runs after the modal dialog closes, so leftover text is cleared before state is polled.
        input.Clear();
        await Poll();
    }

    /// <summary>
    /// async void, so every failure must be caught here. Win32 errors are rewrapped with their
    /// native error code before being reported.
    /// </summary>
    private async void LaunchGameAsync(string executable)
    {
        if(busy||launchingGame||importingLines||preview||Selected==null)return;
        launchingGame=true;
        try
        {
            // Single() requires the validator to return exactly one path for the one executable
            // passed in.
            var path=ProcessRouting.ValidateApplications(new[]{executable},true).Single();
            EnsureLauncherNotRunning(path);
            // Launching is refused when the routing session belongs to a profile other than the
            // selected one.
            if(processSession!=null&&processProfile!=Selected.Name)throw new InvalidOperationException("当前游戏分流使用另一条线路，请先选回已连接线路。");
            if(processSession==null)
            {
                if(Selected.Running)throw new InvalidOperationException("请先断开全局线路，再启动游戏分流。");
                await Toggle(true);
                // Toggle can finish without creating a session. Returning here skips the launch
                // and the final Poll, but the finally block still clears the flags and renders.
                if(processSession==null)return;
            }
            busy=true;notice="正在准备启动游戏…";Render();
            // The launcher check is repeated on the worker thread right before Launch, after the
            // awaits above. The returned PID is only logged.
            int pid=await Task.Run(()=>{EnsureLauncherNotRunning(path);return CurrentLaunchGroup().Launch(path);});
            notice="已启动 "+Path.GetFileName(path)+"；新建子进程自动加入分流。";Log(notice+" PID "+pid+"。");
        }
        catch(Exception ex){var win32=ex as System.ComponentModel.Win32Exception;Error(win32==null?ex:new InvalidOperationException(win32.Message+"（Windows 代码 "+win32.NativeErrorCode+"）。",win32));}
        finally{busy=false;launchingGame=false;Render();}
        await Poll();
    }

    private async Task EmergencyStopAsync(string message)
    {
        // The stoppingFaultedSession flag prevents a second stop while one is running. Without a
        // routing session there is nothing to stop.
        if(stoppingFaultedSession||processSession==null)return;
        stoppingFaultedSession=true;
        busy=true;
        // The notice and log entry are set only if StopProgramSession completes.
        try{await Task.Run(()=>StopProgramSession());notice=message;Log(message);}
        catch(Exception ex){Error(ex);}
        finally{busy=false;stoppingFaultedSession=false;}
        await Poll();
    }
        /// <summary>
        /// Copies a profile's source into the embedded engine under a new name and leaves the
        /// original profile in place.
        /// </summary>
        private async Task Migrate(Profile profile)
        {
            if(preview||busy)return;
            try
            {
                Management.EnsureInactive(profile.Name);
                string source=Source(profile);
                // A null source ends the method quietly. The finally block still clears busy and
                // Poll still runs.
                if(source==null)return;
                string basis=profile.Name.Length>26 ? profile.Name.Substring(0,26) : profile.Name;
                var existing=new HashSet<String>(Core.ReadSnapshot().Profiles.Select(x=>x.Name),StringComparer.OrdinalIgnoreCase);
                // Names are compared without regard to case. Trace: with "Home-JN" taken, the next
                // candidate is "Home-JN2". Candidates run up to "-JN999"; when i reaches 1000 the
                // loop assigns one more name and then throws.
                string newName=basis+"-JN"; for(int i=2;existing.Contains(newName);){newName=basis+"-JN"+i.ToString(System.Globalization.CultureInfo.InvariantCulture);if(++i>1000)throw new InvalidOperationException("无法分配迁移名称，请重命名原始文件后导入。");}
                busy=true;Render();
                await Task.Run(()=>{
                    // The snapshot is read again on the worker thread, in case the name was taken
                    // after the check above.
                    if(Core.ReadSnapshot().Profiles.Any(x=>x.Name.Equals(newName,StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException("线路名称已被占用，请重试迁移。");
                    EmbeddedWireGuard.ImportContent(newName,source);
                });
                // The new line takes over the old label and note and becomes the selection.
                // Clearing the Tag makes the profile list rebuild.
                prefs.Line(newName).Label=Label(profile.Name);prefs.Line(newName).Note=prefs.Line(profile.Name).Note;selectedName=newName;prefs.Selected=newName;SavePrefs();Get<ListBox>("ProfileList").Tag=null;Log("已迁移到内置引擎："+newName+"。旧版线路保留。");
            }catch(Exception ex){Error(ex);}
            finally{busy=false;}
            await Poll();
        }

        /// <summary>
        /// Returns without saving when the source is null, the editor is cancelled (null) or the
        /// text is unchanged. The finally block then re-renders and Poll still runs.
        /// </summary>
        private async Task EditConfigAsync(Profile p)
        {
            if(busy||preview)return;
            busy=true;
            notice="";
            Render();
            try
            {
                Management.EnsureInactive(p.Name);
                string content=Source(p);if(content==null)return;
                string edited=EditText("编辑配置 · "+Label(p.Name),content);
                if(edited==null||edited==content)return;
                // The edited text replaces the profile off the UI thread. Any failure is reported
                // through Error.
                await Task.Run(()=>Management.Replace(p,edited));
                // Clearing the list Tag makes the next render rebuild the profile list.
                SavePrefs();Get<ListBox>("ProfileList").Tag=null;Log("已保存线路配置："+p.Name+"。");
            }catch(Exception ex){Error(ex);}
            finally{busy=false;Render();}
            await Poll();
        }
    }
}
