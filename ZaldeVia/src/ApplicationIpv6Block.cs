/*
 * Opens a dynamic filtering-engine session, resolves each given program path to an app ID, and
 * adds two block filters per program that match that ID. The ID blob and the unmanaged condition
 * copy are kept alive only until both of that program's filters are added. An empty sequence
 * leaves the session open with no filters. Any failure runs Dispose before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZaldeVia {
    // Kernel-mode pause for a selected process's IPv6 TCP/UDP traffic. Dispose closes
    // the dynamic session, which removes the filters opened for it.
    internal sealed class ApplicationIpv6Block : IDisposable {
        /// <summary>
        /// Raw and Provider share offset 0 inside a fixed 16-byte block, so this struct takes the
        /// size of its largest overlapping member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        internal struct Context {
            [FieldOffset(0)] public ulong Raw;
            [FieldOffset(0)] public Guid Provider;
        }
        /// <summary>
        /// Type sits at offset 0 and Pointer at offset 8 inside 16 bytes, so the pointer lands at
        /// the same place on 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        internal struct Value {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public IntPtr Pointer;
        }
        internal struct Session { public Guid Key; public Display Display; public uint Flags; public uint Timeout; public uint Pid; public IntPtr Sid; public IntPtr Username; public int Kernel; }
        internal struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string Description; }
        internal struct Condition { public Guid Key; public uint Match; public Value Value; }
        internal struct Action { public uint Type; public Guid FilterType; }
        internal struct Blob { public uint Size; public IntPtr Data; }
        /// <summary>
        /// Filter is passed by ref to native code, so its field order and types must not change;
        /// ProviderKey, SublayerKey and Context stay at their defaults here.
        /// </summary>
        internal struct Filter { public Guid Key; public Display Display; public uint Flags; public IntPtr ProviderKey; public Blob ProviderData; public Guid LayerKey; public Guid SublayerKey; public Value Weight; public uint ConditionCount; public IntPtr Conditions; public Action Action; public Context Context; public IntPtr Reserved; public ulong Id; public Value EffectiveWeight; }
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmEngineOpen0(string server, uint authentication, IntPtr authIdentity, ref Session session, out IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineClose0(IntPtr engine);
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmGetAppIdFromFileName0(string filename, out IntPtr appId);
        [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref IntPtr memory);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterAdd0(IntPtr engine, ref Filter filter, IntPtr security, out ulong id);
        /// <summary>
        /// Zero means no open session; every failure path and Dispose rely on that check.
        /// </summary>
        private IntPtr engine;

        internal ApplicationIpv6Block(IEnumerable<string> applications) {
            // FWPM_SESSION_FLAG_DYNAMIC: removed automatically if the helper dies, leaving IPv6 unblocked.
            Session session = new Session { Key = Guid.NewGuid(), Display = new Display { Name = "杰克网络进程模式 IPv6" }, Flags = 0x1 };
            // If opening fails, nothing has been allocated yet, so throwing directly leaks
            // nothing.
            uint status = FwpmEngineOpen0(null, 10, IntPtr.Zero, ref session, out engine);
            if (status != 0) throw new Win32Exception((int)status);
            try {
                foreach (string path in applications) {
                    IntPtr app;
                    status = FwpmGetAppIdFromFileName0(path, out app);
                    if (status != 0) throw new Win32Exception((int)status);
                    try {
                        // Pointer refers to the blob returned for app, which is why app is freed
                        // only after the layer loop below finishes.
                        Condition condition = new Condition { Key = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971"), Match = 0 /*FWP_MATCH_EQUAL*/, Value = new Value { Type = 12 /*FWP_BYTE_BLOB_TYPE*/, Pointer = app } };
                        // Filter.Conditions takes a pointer, so the condition is copied into
                        // unmanaged memory that both layer filters share.
                        IntPtr conditions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Condition)));
                        try {
                            // false because the block is freshly allocated and holds no earlier
                            // structure to release.
                            Marshal.StructureToPtr(condition, conditions, false);
                            // Each program gets one filter per listed layer, so three paths add
                            // six filters.
                            foreach (string layer in new[] { "4a72393b-319f-44bc-84c3-ba54dcb3b6b4"/*connect*/, "a3b42c97-9f04-4672-b87e-cee9c483257f"/*recv-accept*/ }) {
                                Filter filter = new Filter { Key = Guid.NewGuid(), Display = new Display { Name = "elvivel：指定程序 IPv6 暂停" }, LayerKey = new Guid(layer), Weight = new Value { Type = 0 /*FWP_EMPTY*/ }, ConditionCount = 1, Conditions = conditions, Action = new Action { Type = 0x1001 /*FWP_ACTION_BLOCK*/ } };
                                ulong filterId;
                                // The returned ID is not kept; removal depends on closing the
                                // session instead.
                                status = FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out filterId);
                                if (status != 0) throw new Win32Exception((int)status);
                            }
                        } finally { Marshal.FreeHGlobal(conditions); }
                    } finally { FwpmFreeMemory0(ref app); }
                }
            } catch {
                // A failure on the third path still drops the filters already added for the first
                // two.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Clearing engine after closing makes a second call, such as one after the constructor's
        /// catch, do nothing.
        /// </summary>
        public void Dispose() { if (engine != IntPtr.Zero) { FwpmEngineClose0(engine); engine = IntPtr.Zero; } }
    }
}
