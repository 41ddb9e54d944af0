/*
 * Keeps the inbound Windows Firewall allow rules for the routing component in one fixed shape, and
 * runs the installer for the routing driver. ProcessFirewall first checks the program path, then
 * reads every rule through a store. Real calls use the COM-backed ComStore, and the internal
 * overloads accept any IStore. It audits the rules for name clashes and custom blocks, then either
 * checks the TCP and UDP rules or repairs them. Ensure records each change before making it, so it
 * can undo them in reverse if any step or the final Check fails. ProcessPrerequisites runs a
 * bundled PowerShell installer under a lock and turns its result into errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZaldeVia{
 /// <summary>
 /// These constants mirror firewall API values: direction 1 is inbound, action 0 blocks and 1
 /// allows, and 6 and 17 are the TCP and UDP protocol numbers. Using int.MaxValue as the profile
 /// mask sets every profile bit.
 /// </summary>
 static class ProcessFirewall{
  internal const string Group="ZaldeVia.ProcessRouting";
  internal const string TcpName="ZaldeVia.ProcessRouting.TCP";
  internal const string UdpName="ZaldeVia.ProcessRouting.UDP";
  internal const int Inbound=1;
  internal const int Block=0;
  internal const int Allow=1;
  internal const int AllProfiles=int.MaxValue;
  const int Tcp=6;
  const int Udp=17;
  /// <summary>
  /// Rule is a plain snapshot of one firewall rule's properties. Copy is a shallow clone, so a copy
  /// shares the same Interfaces object reference.
  /// </summary>
  internal sealed class Rule{
   public string Name;public string Grouping;public string Program;public string Description;
   public int Direction;public int Protocol;public int Action;public int Profiles;public bool Enabled;
   public bool EdgeTraversal;public string LocalPorts;public string RemotePorts;public string LocalAddresses;
   public string RemoteAddresses;public string InterfaceTypes;public string ServiceName;public object Interfaces;
   public Rule Copy(){return (Rule)MemberwiseClone();}
  }
  /// <summary>
  /// Rules are addressed by name, and Check and Ensure use only these five calls, so any store that
  /// implements them can stand in for the firewall.
  /// </summary>
  internal interface IStore:IDisposable{
   IList<Rule> Read();void Add(Rule rule);void Update(Rule rule);void SetEnabled(string name,bool enabled);void Remove(string name);
  }
  /// <summary>
  /// Rejects quotes, wildcards, line breaks and NUL, expands environment variables, then requires a
  /// drive-letter path: the second character must be ':' and the length at least 4. A UNC path such
  /// as \\host\share fails because its second character is '\'. GetFullPath then resolves any ".."
  /// segments.
  /// </summary>
  static string NormalizeProgram(string value){
   if(string.IsNullOrWhiteSpace(value)||value.IndexOfAny(new[]{'"','*','?','\r','\n','\0'})>=0)
    throw new InvalidOperationException("分流组件防火墙路径无效。");
   string path=Environment.ExpandEnvironmentVariables(value);
   if(path.Length<4||path[1]!=':'||!Path.IsPathRooted(path))throw new InvalidOperationException("防火墙规则必须使用组件的本地完整路径。");
   return Path.GetFullPath(path);}
  /// <summary>
  /// Both public entry points pass through here first, so only the two fixed executables can ever
  /// be written into a rule.
  /// </summary>
  static string VerifyProgram(string program){
   string full=NormalizeProgram(program),dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ZaldeVia","ProcessEngine");
   // The path must be exactly one of two files under Program Files\ZaldeVia\ProcessEngine. The
   // comparison ignores case.
   if(!new[]{"ProxiFyre.exe","ZaldeVia.RoutingService.exe"}.Any(file=>string.Equals(full,Path.Combine(dir,file),StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("只能为杰克网络受保护目录内的分流组件配置防火墙。");
   return full;}
  /// <summary>
  /// Compares paths ignoring case, after normalizing the rule's path. A rule path that fails
  /// normalization, such as an empty one on a rule with no program, counts as a different program
  /// instead of raising an error.
  /// </summary>
  static bool SameProgram(string value,string program){try{return string.Equals(NormalizeProgram(value),program,StringComparison.OrdinalIgnoreCase);}catch(InvalidOperationException){return false;}catch(ArgumentException){return false;}catch(NotSupportedException){return false;}}
  /// <summary>
  /// Builds the exact rule this code wants: an inbound allow for every profile, with wildcard ports
  /// and addresses, all interface types, no service and no interface list. Any protocol other than
  /// 6 gets the UDP name.
  /// </summary>
  internal static Rule Desired(string program,int protocol){
   return new Rule{Name=protocol==Tcp?TcpName:UdpName,Grouping=Group,Program=program,Description="杰克网络指定程序模式：允许受保护分流组件接收本机重定向流量。",Direction=Inbound,Protocol=protocol,Action=Allow,Profiles=AllProfiles,Enabled=true,EdgeTraversal=false,LocalPorts="*",RemotePorts="*",LocalAddresses="*",RemoteAddresses="*",InterfaceTypes="All",ServiceName="",Interfaces=null};}
  // Windows 自动生成的 "TCP/UDP Query User{GUID}路径" 阻断规则。
  internal static bool IsAutomaticQueryBlock(Rule rule,string program){
   if(!rule.Enabled||rule.Direction!=Inbound||rule.Action!=Block||!SameProgram(rule.Program,program)||rule.Protocol!=Tcp&&rule.Protocol!=Udp)return false;
   string prefix=(rule.Protocol==Tcp?"TCP":"UDP")+" Query User{";
   if(rule.Name==null||!rule.Name.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return false;
   int split=rule.Name.IndexOf('}',prefix.Length);Guid identifier;
   // split must be greater than the prefix length, so empty braces are rejected. For example,
   // protocol 17 with the name "UDP Query User{guid}" followed by the same program path matches. A
   // name whose prefix disagrees with rule.Protocol does not match.
   return split>prefix.Length&&Guid.TryParse(rule.Name.Substring(prefix.Length,split-prefix.Length),out identifier)&&SameProgram(rule.Name.Substring(split+1),program);}
  /// <summary>
  /// Decides whether a rule with the desired name belongs to this code. It must have the same
  /// grouping, be an inbound allow with the same protocol and have no service. It must also point
  /// at the same program, or, when the desired program is the routing service, at the other
  /// executable in the same directory, so that rule can be taken over and rewritten.
  /// </summary>
  static bool Owned(Rule rule,Rule desired){
   string legacyProgram=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ZaldeVia","ProcessEngine","ProxiFyre.exe");
   bool legacyRule=Path.GetFileName(desired.Program).Equals("ZaldeVia.RoutingService.exe",StringComparison.OrdinalIgnoreCase)&&SameProgram(rule.Program,legacyProgram);
   return rule.Name==desired.Name&&rule.Grouping==Group&&(SameProgram(rule.Program,desired.Program)||legacyRule)&&
          rule.Direction==Inbound&&rule.Protocol==desired.Protocol&&rule.Action==Allow&&
          string.IsNullOrEmpty(rule.ServiceName);}
  /// <summary>
  /// Both an empty value and "*" mean no restriction.
  /// </summary>
  static bool IsAny(string value){return string.IsNullOrEmpty(value)||value=="*";}
  /// <summary>
  /// Stricter than Owned: it requires the exact program, the rule enabled, all profiles and
  /// wildcards. The interface list must be empty, whether the store reports it as null, DBNull or a
  /// zero-length array. A rule can be Owned without matching, and that case makes Ensure rewrite
  /// it.
  /// </summary>
  internal static bool Matches(Rule rule,Rule desired){
   Array interfaces=rule.Interfaces as Array;
   return Owned(rule,desired)&&SameProgram(rule.Program,desired.Program)&&rule.Enabled&&rule.Profiles==AllProfiles&&
          !rule.EdgeTraversal&&IsAny(rule.LocalPorts)&&IsAny(rule.RemotePorts)&&
          IsAny(rule.LocalAddresses)&&IsAny(rule.RemoteAddresses)&&
          string.IsNullOrEmpty(rule.ServiceName)&&string.Equals(rule.InterfaceTypes,"All",StringComparison.OrdinalIgnoreCase)&&
          (rule.Interfaces==null||rule.Interfaces==DBNull.Value||(interfaces!=null&&interfaces.Length==0));}
  /// <summary>
  /// Fails if a desired name appears more than once (ignoring case) or sits on a rule that is not
  /// owned. Any enabled inbound block on the program other than an automatic query block also
  /// fails. Every remaining block needs a unique name, because SetEnabled finds rules by name. The
  /// result is an empty list when there is nothing to disable.
  /// </summary>
  static IList<Rule> Audit(IList<Rule> rules,string program){
   foreach(Rule desired in new[]{Desired(program,Tcp),Desired(program,Udp)}){
    Rule[] sameName=rules.Where(r=>string.Equals(r.Name,desired.Name,StringComparison.OrdinalIgnoreCase)).ToArray();
    if(sameName.Length>1||sameName.Any(r=>!Owned(r,desired)))throw new InvalidOperationException("存在同名但不属于杰克网络的防火墙规则："+desired.Name+"。请检查该规则，程序不会接管它。");
   }
   Rule[] blocks=rules.Where(r=>r.Enabled&&r.Direction==Inbound&&r.Action==Block&&SameProgram(r.Program,program)).ToArray();
   Rule unsafeBlock=blocks.FirstOrDefault(r=>!IsAutomaticQueryBlock(r,program));
   if(unsafeBlock!=null)throw new InvalidOperationException("防火墙自定义规则正在阻止分流组件："+unsafeBlock.Name+"。请检查该规则后重试；程序不会修改自定义阻断。");
   foreach(Rule block in blocks)if(rules.Count(r=>string.Equals(r.Name,block.Name,StringComparison.OrdinalIgnoreCase))!=1)throw new InvalidOperationException("分流组件的防火墙阻断规则名称重复，无法安全修复。");
   return blocks;}
  /// <summary>
  /// Returns an empty string when the check passes and otherwise the innermost error message, so
  /// callers can show the problem without catching anything.
  /// </summary>
  public static string GetIssue(string program){try{Check(program);return "";}catch(Exception error){return Message(error);}}
  public static void Check(string program){
   program=VerifyProgram(program);
   // The store is disposed after the check to release its COM objects.
   using(var store=new ComStore())Check(store,program);}
  /// <summary>
  /// This check only reads. It fails while any automatic block remains or while either desired rule
  /// has no matching rule.
  /// </summary>
  internal static void Check(IStore store,string program){
   IList<Rule> rules=store.Read();
   IList<Rule> unexpected=Audit(rules,program);
   if(unexpected.Count>0)throw new InvalidOperationException("Windows 防火墙保留了分流组件的自动拒绝规则，需要修复后才能使用指定程序模式。");
   foreach(Rule desired in new[]{Desired(program,Tcp),Desired(program,Udp)})
    if(!rules.Any(r=>Matches(r,desired)))throw new InvalidOperationException("指定程序模式的防火墙规则尚未配置完整。");}
  public static void Ensure(string program){
   program=VerifyProgram(program);
   using(var store=new ComStore())Ensure(store,program);}
  /// <summary>
  /// Each change is recorded before its store call: the name of an addition, a copy of the rule's
  /// state before an update, or a block's name. That way a call that fails midway is still undone.
  /// </summary>
  internal static void Ensure(IStore store,string program){
   IList<Rule> initial=store.Read();
   IList<Rule> unexpected=Audit(initial,program);
   var additions=new List<Rule>();var updates=new List<Rule>();var blockDisables=new List<string>();
   try{
    foreach(Rule desired in new[]{Desired(program,Tcp),Desired(program,Udp)}){
     // Exact name lookup is enough here, because Audit has already ensured at most one rule
     // carries each desired name and that it is Owned.
     Rule existing=initial.FirstOrDefault(r=>r.Name==desired.Name);
     if(existing==null){additions.Add(desired);store.Add(desired);}
     else if(!Matches(existing,desired)){updates.Add(existing.Copy());store.Update(desired);}
    }
    // Blocks are disabled rather than removed, so rollback can turn them back on by name.
    foreach(Rule block in unexpected){blockDisables.Add(block.Name);store.SetEnabled(block.Name,false);}
    // Reads the store again and checks it, so a write that did not take effect raises an error and
    // triggers rollback.
    Check(store,program);
   }catch(Exception error){
    // Undoes in reverse of the apply order: it re-enables blocks, restores updated rules from
    // their copies, then removes added rules. Each undo is tried on its own, and any failure
    // clears recovered, which appends a warning to the message. The first error is kept as the
    // inner exception.
    bool recovered=true;
    foreach(string name in blockDisables.AsEnumerable().Reverse())try{store.SetEnabled(name,true);}catch{recovered=false;}
    foreach(Rule old in updates.AsEnumerable().Reverse())try{store.Update(old);}catch{recovered=false;}
    foreach(string name in additions.Select(r=>r.Name).AsEnumerable().Reverse())try{store.Remove(name);}catch{recovered=false;}
    throw new InvalidOperationException("无法配置指定程序模式的防火墙规则："+Message(error)+(recovered?"":" 部分修改未能恢复，请检查杰克网络防火墙规则。"),error);
   }
  }
  /// <summary>
  /// Wraps the HNetCfg.FwPolicy2 COM object through late binding and holds the policy and its Rules
  /// collection until Dispose.
  /// </summary>
  sealed class ComStore:IStore{
   object policy,rules;
   static object Get(object obj,string name){return obj.GetType().InvokeMember(name,System.Reflection.BindingFlags.GetProperty,null,obj,null,CultureInfo.InvariantCulture);}
   static void Set(object obj,string name,object value){obj.GetType().InvokeMember(name,System.Reflection.BindingFlags.SetProperty,null,obj,new[]{value},CultureInfo.InvariantCulture);}
   static object Call(object obj,string name,params object[] args){return obj.GetType().InvokeMember(name,System.Reflection.BindingFlags.InvokeMethod,null,obj,args,CultureInfo.InvariantCulture);}
   /// <summary>
   /// Only COM objects are released; any other value passes through untouched.
   /// </summary>
   static void Release(object obj){if(obj!=null&&Marshal.IsComObject(obj))Marshal.ReleaseComObject(obj);}
   static string Text(object obj,string name){return Convert.ToString(Get(obj,name),CultureInfo.InvariantCulture);}
   static int Number(object obj,string name){return Convert.ToInt32(Get(obj,name),CultureInfo.InvariantCulture);}
   public ComStore(){
    try{
     Type type=Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true);
     policy=Activator.CreateInstance(type);rules=Get(policy,"Rules");
    }catch{Dispose();throw;}}
   public IList<Rule> Read(){
    var result=new List<Rule>();
    // Each enumerated rule object is released in finally, even when a property read throws. Such
    // an exception still ends Read. Ports are read only for TCP and UDP rules, and other protocols
    // get empty strings.
    foreach(object obj in (System.Collections.IEnumerable)rules){try{
     int protocol=Number(obj,"Protocol");
     result.Add(new Rule{
      Name=Text(obj,"Name"),Grouping=Text(obj,"Grouping"),Program=Text(obj,"ApplicationName"),
      Description=Text(obj,"Description"),Direction=Number(obj,"Direction"),Protocol=protocol,
      Action=Number(obj,"Action"),Profiles=Number(obj,"Profiles"),Enabled=Convert.ToBoolean(Get(obj,"Enabled")),
      EdgeTraversal=Convert.ToBoolean(Get(obj,"EdgeTraversal")),
      LocalPorts=protocol==Tcp||protocol==Udp?Text(obj,"LocalPorts"):"",
      RemotePorts=protocol==Tcp||protocol==Udp?Text(obj,"RemotePorts"):"",
      LocalAddresses=Text(obj,"LocalAddresses"),RemoteAddresses=Text(obj,"RemoteAddresses"),
      InterfaceTypes=Text(obj,"InterfaceTypes"),ServiceName=Text(obj,"ServiceName"),Interfaces=Get(obj,"Interfaces")});
    }finally{Release(obj);}}
    return result;}
   /// <summary>
   /// Writes Enabled=false first and the real Enabled value last, so the rule is not active while
   /// it is half rewritten. Protocol is written before the port fields, which the firewall accepts
   /// only for TCP and UDP.
   /// </summary>
   static void Apply(object obj,Rule rule){
    Set(obj,"Enabled",false);Set(obj,"Name",rule.Name);Set(obj,"Description",rule.Description);Set(obj,"Grouping",rule.Grouping);
    Set(obj,"ApplicationName",rule.Program);Set(obj,"Direction",rule.Direction);Set(obj,"Protocol",rule.Protocol);
    Set(obj,"LocalPorts",rule.LocalPorts);Set(obj,"RemotePorts",rule.RemotePorts);Set(obj,"LocalAddresses",rule.LocalAddresses);
    Set(obj,"RemoteAddresses",rule.RemoteAddresses);Set(obj,"InterfaceTypes",rule.InterfaceTypes);
    Set(obj,"Interfaces",rule.Interfaces);Set(obj,"EdgeTraversal",rule.EdgeTraversal);
    Set(obj,"Profiles",rule.Profiles);Set(obj,"Action",rule.Action);Set(obj,"Enabled",rule.Enabled);}
   public void Add(Rule rule){
    // The new rule object is filled in, added to the collection, and then the local reference is
    // released.
    object obj=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule",true));
    try{Apply(obj,rule);Call(rules,"Add",obj);}finally{Release(obj);}}
   public void Update(Rule rule){
    // Item finds the rule by rule.Name, so Update rewrites the rule of that name and cannot rename
    // it.
    object obj=Call(rules,"Item",rule.Name);
    try{Apply(obj,rule);}finally{Release(obj);}}
   public void SetEnabled(string name,bool enabled){
    object obj=Call(rules,"Item",name);
    try{Set(obj,"Enabled",enabled);}finally{Release(obj);}}
   public void Remove(string name){Call(rules,"Remove",name);}
   /// <summary>
   /// Releases the collection before the policy and clears both fields, so a second call does
   /// nothing, since Release skips null.
   /// </summary>
   public void Dispose(){Release(rules);rules=null;Release(policy);policy=null;}
  }
  /// <summary>
  /// Strips the TargetInvocationException layers that InvokeMember adds, to reach the COM error
  /// text.
  /// </summary>
  static string Message(Exception e){while(e is System.Reflection.TargetInvocationException&&e.InnerException!=null)e=e.InnerException;return e.Message;}
 }

 static class ProcessPrerequisites{
  /// <summary>
  /// gate serializes callers. prepared skips the installer only while the driver is still reported
  /// as installed.
  /// </summary>
  static readonly object gate=new object();static bool prepared;
  public static void Ensure(){
   lock(gate){
    if(prepared&&ProcessRouting.DriverInstalled)return;
    // The package directory and script must exist and pass EnsureTrustedPath, together with the
    // engine directory, before anything runs.
    string source=Path.Combine(ProcessRouting.EngineDirectory,"Installers"),script=Path.Combine(source,"install-process-driver.ps1");
    if(!Directory.Exists(source)||!File.Exists(script))throw new InvalidOperationException("发布包缺少程序分流安装组件，请重新安装完整的杰克网络。");
    EmbeddedWireGuard.EnsureTrustedPath(ProcessRouting.EngineDirectory);EmbeddedWireGuard.EnsureTrustedPath(source);EmbeddedWireGuard.EnsureTrustedPath(script);
    // Builds the PowerShell path from the system directory instead of searching PATH.
    string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");
    if(!File.Exists(powershell))throw new InvalidOperationException("未找到 Windows 系统 PowerShell，无法初始化程序分流组件。");
    using(var process=new Process()){
     // Output and error are redirected and read asynchronously by empty handlers, so the pipes
     // keep draining and the child cannot stall on full buffers.
     process.StartInfo=new ProcessStartInfo(powershell,"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Core.Quote(script)+" -LocalInstallConfirmed -PackageDirectory "+Core.Quote(source)){WorkingDirectory=source,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
     process.OutputDataReceived+=(sender,eventArgs)=>{};process.ErrorDataReceived+=(sender,eventArgs)=>{};
     try{
      if(!process.Start())throw new InvalidOperationException("无法启动程序分流组件初始化程序。");
      process.BeginOutputReadLine();process.BeginErrorReadLine();
      // Waits up to 180000 ms, which is three minutes. On timeout it tries to kill the process and
      // ignores a failed kill.
      if(!process.WaitForExit(180000)){try{process.Kill();}catch{}throw new InvalidOperationException("程序分流组件初始化超时。请等待系统安装完成后重新连接；若仍不能使用，请重启电脑后重试。");}
      VerifyResult(process.ExitCode,ProcessRouting.DriverInstalled);
      // prepared is set only after VerifyResult accepts the result.
      prepared=true;
     }catch(System.ComponentModel.Win32Exception error){
      throw new InvalidOperationException(error.NativeErrorCode==5?"初始化程序分流组件需要管理员权限，请以管理员身份重新打开杰克网络。":"无法初始化程序分流组件（系统代码 "+error.NativeErrorCode+"），请重新安装完整的杰克网络后重试。",error);
     }
    }
   }}
  /// <summary>
  /// Checks in a fixed order: exit code 3010 first, then any other nonzero code, then a missing
  /// driver. So (0, false) throws the driver-missing error, and only (0, true) returns.
  /// </summary>
  internal static void VerifyResult(int exitCode,bool driverInstalled){
   // 3010 表示安装已完成但需重启方可生效。
   if(exitCode==3010)throw new InvalidOperationException("程序分流组件安装完成，需要重启电脑后才能使用。请重启后重新连接。");
   if(exitCode!=0)throw new InvalidOperationException("程序分流组件初始化失败（代码 "+exitCode+"）。请重启电脑后重试，或重新安装完整的杰克网络。");
   if(!driverInstalled)throw new InvalidOperationException("初始化程序已结束，但尚未检测到程序分流驱动。请重启电脑后重新连接。");
  }
 }
}
