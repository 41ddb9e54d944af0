/*
 * Exercises ProcessFirewall's rule logic against an in-memory store, then applies one desired rule
 * to a real but detached COM firewall rule object. Each scenario seeds a fresh store, calls Ensure
 * or Check for a program path, and reports a pass flag and a label through the caller's check
 * callback. The store's write counter shows whether Ensure refused before changing anything, or
 * left a store that was already correct alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZaldeVia;
using Path = System.IO.Path;

static class ProcessFirewallTests
{
    /// <summary>
    /// Rules are copied on every read and write, so a test sees only what ProcessFirewall wrote
    /// back. Writes counts each mutation, and FailUdp makes Add throw for protocol 17 to simulate a
    /// failure partway through setup.
    /// </summary>
    class Store : ProcessFirewall.IStore, IDisposable
    {
        internal List<ProcessFirewall.Rule> Rules = new List<ProcessFirewall.Rule>();
        internal int Writes;
        internal bool FailUdp;
        public IList<ProcessFirewall.Rule> Read() { return Rules.Select(x => x.Copy()).ToList(); }
        public void Add(ProcessFirewall.Rule r) { if (FailUdp && r.Protocol == 17) throw new Exception("injected UDP failure"); Rules.Add(r.Copy()); Writes++; }
        public void Update(ProcessFirewall.Rule r) { Rules[Rules.FindIndex(x => x.Name == r.Name)] = r.Copy(); Writes++; }
        public void SetEnabled(string n, bool e) { Rules.Single(x => x.Name == n).Enabled = e; Writes++; }
        public void Remove(string n) { Rules.RemoveAll(x => x.Name == n); Writes++; }
        public void Dispose() { }
    }
    /// <summary>
    /// Only InvalidOperationException counts as a refusal; any other exception propagates and stops
    /// the whole run.
    /// </summary>
    static bool Rejected(Action a) { try { a(); return false; } catch (InvalidOperationException) { return true; } }
    public static void Run(Action<bool, string> check)
    {
        string program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZaldeVia", "ProcessEngine", "ProxiFyre.exe");
        // 6 and 17 are the IP protocol numbers for TCP and UDP.
        var tcp = ProcessFirewall.Desired(program, 6); var udp = ProcessFirewall.Desired(program, 17);
        check(tcp.Action == 1 && tcp.Direction == 1 && tcp.Profiles == int.MaxValue && !tcp.EdgeTraversal && tcp.LocalPorts == "*" && tcp.Program == program, "declarations exact program inbound allow all profiles no edge");
        // The program path is lowercased, so recognition must compare paths without regard to
        // case. The name is the protocol, "Query User", a braced GUID, then the path.
        var block = new ProcessFirewall.Rule { Name = "TCP Query User{" + Guid.NewGuid() + "}" + program, Program = program.ToLowerInvariant(), Direction = 1, Action = 0, Protocol = 6, Enabled = true };
        check(ProcessFirewall.IsAutomaticQueryBlock(block, program), "exact Query User TCP GUID/program recognized");
        var friendly = block.Copy(); friendly.Name = "TCP Query User{invalid}" + program;
        check(!ProcessFirewall.IsAutomaticQueryBlock(friendly, program), "friendly or malformed Query User rule never auto-disabled");
        var mismatched = block.Copy(); mismatched.Protocol = 17;
        check(!ProcessFirewall.IsAutomaticQueryBlock(mismatched, program), "automatic rule name must agree with protocol");
        // Starting from one automatic block, Ensure should add the TCP and UDP allow rules, giving
        // three rules, and disable the block rather than delete it.
        using (var s = new Store { Rules = { block.Copy() } })
        {
            ProcessFirewall.Ensure(s, program);
            check(s.Rules.Count == 3 && !s.Rules.Single(r => r.Name == block.Name).Enabled, "repair retains and disables only exact automatic block");
            ProcessFirewall.Check(s, program);
            // Writes is captured first, so any write by the second Ensure on an already-settled
            // store fails the check.
            int writes = s.Writes; ProcessFirewall.Ensure(s, program); check(s.Writes == writes, "second ensure is idempotent");
        }
        // This block targets the same program but is not an automatic Query User rule, so Ensure
        // must refuse with zero writes.
        using (var s = new Store { Rules = { new ProcessFirewall.Rule { Name = "Admin custom block", Program = program, Direction = 1, Action = 0, Protocol = 256, Enabled = true } } })
            check(Rejected(() => ProcessFirewall.Ensure(s, program)) && s.Writes == 0, "custom program block refuses startup before any mutation");
        using (var s = new Store())
        {
            // The rule has the desired TCP rule's name but a different Grouping, so Ensure must
            // not treat it as its own.
            var r = tcp.Copy(); r.Grouping = "AnotherApp"; s.Rules.Add(r);
            check(Rejected(() => ProcessFirewall.Ensure(s, program)) && s.Writes == 0, "reserved same-name unrelated rule is never taken over");
        }
        using (var s = new Store())
        {
            // The block targets a different path, so it must stay enabled.
            var other = block.Copy(); other.Program = @"C:\Other\ProxiFyre.exe"; s.Rules.Add(other);
            ProcessFirewall.Ensure(s, program);
            check(s.Rules[0].Enabled, "another ProxiFyre installation remains untouched");
        }
        using (var s = new Store())
        {
            // An owned rule that has drifted, being disabled with profile 2, must be restored to
            // match Desired.
            var partial = tcp.Copy(); partial.Enabled = false; partial.Profiles = 2; s.Rules.Add(partial);
            ProcessFirewall.Ensure(s, program);
            check(ProcessFirewall.Matches(s.Rules.Single(x => x.Name == tcp.Name), tcp), "only positively-owned allow rule repaired");
        }
        using (var s = new Store { Rules = { tcp.Copy(), udp.Copy() } })
        {
            // The rules already belong to the program. Ensuring for a service in the same
            // directory should rewrite their Program in place.
            string service = Path.Combine(Path.GetDirectoryName(program), "ZaldeVia.RoutingService.exe");
            ProcessFirewall.Ensure(s, service);
            check(s.Rules.Count == 2 && s.Rules.All(rule => rule.Program == service), "owned legacy firewall rules migrate to the protected routing service");
            ProcessFirewall.Check(s, service);
        }
        // When the UDP Add fails, the TCP rule added before it must be removed and the block must
        // stay enabled, leaving only the original rule.
        using (var s = new Store { Rules = { block.Copy() } }) { s.FailUdp = true; check(Rejected(() => ProcessFirewall.Ensure(s, program)) && s.Rules.Count == 1 && s.Rules[0].Enabled, "partial setup failure rolls back added rules and preserves denial"); }
        // Passing true makes GetTypeFromProgID throw if the ProgID is not registered. The created
        // rule is never added to any policy.
        object native = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
        try
        {
            // ComStore and Apply are non-public, so they are reached through reflection. Action is
            // read back by late binding and must equal tcp.Action, which is 1.
            var comStore = typeof(ProcessFirewall).GetNestedType("ComStore", BindingFlags.NonPublic);
            comStore.GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { native, tcp });
            int actionValue = Convert.ToInt32(native.GetType().InvokeMember("Action", BindingFlags.GetProperty, null, native, null));
            check(actionValue == 1, "detached INetFwRule accepts all COM properties without live policy writes");
        }
        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(native); }
    }
}
