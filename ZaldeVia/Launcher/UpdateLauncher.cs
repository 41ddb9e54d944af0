using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZaldeVia.Updates;

namespace ZaldeVia {
/// <summary>
/// ZaldeVia.Launcher.exe in UpdatePolicy.Root. With --apply (the window's "restart and update")
/// it first makes the pending version current; then it starts the current version's elvivel.exe
/// with --managed-start, but only after that folder matches its signed release.json and its
/// files.json.
/// </summary>
internal static class UpdateLauncher {
    [STAThread]
    static int Main(string[] args) {
        bool apply = args.Length == 1 && args[0] == "--apply";
        if (args.Length > 0 && !apply) return 2;
        try {
            // With --apply the window starts this process and then closes. Its single-instance
            // mutex must be gone before the new version starts, or that one would report "already
            // running".
            if (apply) using (var running = new Mutex(false, @"Local\ZaldeVia_1_0")) {
                try { if (running.WaitOne(30000)) running.ReleaseMutex(); } catch (AbandonedMutexException) { running.ReleaseMutex(); }
            }
            string exe;
            // The same machine-wide lock as the window's download and install, so state.json is
            // never rewritten by both at once.
            using (var updateLock = new Mutex(false, "Global\\ZaldeVia_Client_Update_v1")) {
                bool locked = false;
                try {
                    try { locked = updateLock.WaitOne(30000); } catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("另一个更新任务正在运行。");
                    exe = Select(UpdatePolicy.Root, UpdatePolicy.PublicKey(), apply);
                } finally { if (locked) updateLock.ReleaseMutex(); }
            }
            // Program accepts exactly 32 lowercase hex characters after --managed-start.
            Process.Start(new ProcessStartInfo(exe, "--managed-start " + Guid.NewGuid().ToString("N")) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            return 0;
        } catch (Exception exception) {
            MessageBox.Show("无法启动杰克网络（" + exception.GetType().Name + "）。请重新安装官网版本，已有线路与设置会保留。", "elvivel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Updates state.json under root and returns the verified elvivel.exe to start. A pending
    /// version that fails verification is marked failed (IsNewer never offers it again); a
    /// current one that fails is rolled back to the previous version and marked failed.
    /// </summary>
    internal static string Select(string root, string publicKey, bool apply) {
        string statePath = Path.Combine(root, "state.json"), exe = null;
        var state = UpdateFiles.ReadState(statePath);
        if (apply && state.pending != null) {
            // Re-applying the running version would overwrite previous with itself.
            if (state.pending != state.current) {
                exe = Verified(root, state.pending, publicKey);
                if (exe != null) { state.previous = state.current; state.current = state.pending; } else state.failed = state.pending;
            }
            state.pending = null;
            UpdateFiles.WriteState(statePath, state);
        }
        if (exe == null) exe = Verified(root, state.current, publicKey);
        if (exe == null && state.previous != null && (exe = Verified(root, state.previous, publicKey)) != null) {
            state.failed = state.current; state.current = state.previous; state.previous = null;
            UpdateFiles.WriteState(statePath, state);
        }
        if (exe == null) throw new InvalidOperationException("没有可启动的已验证版本，请重新安装。");
        return exe;
    }

    /// <summary>
    /// The folder's elvivel.exe when release.json is a genuine release of exactly this version
    /// and the files are exactly those listed in files.json; otherwise null.
    /// </summary>
    static string Verified(string root, string version, string publicKey) {
        if (version == null) return null;
        try {
            // ParseVersion first, so only four numeric parts can become a folder name.
            UpdatePolicy.ParseVersion(version);
            string dir = Path.Combine(root, "versions", version);
            // Expiry is not checked: an installed release must still start offline after its feed
            // entry has expired.
            var release = UpdatePolicy.Verify(UpdateFiles.ReadText(Path.Combine(dir, UpdateFiles.ReleaseFile)), publicKey, DateTime.UtcNow, false);
            var listed = UpdatePolicy.ReadJson<FileDigest[]>(UpdateFiles.ReadText(Path.Combine(dir, UpdateFiles.InventoryFile)));
            // Both lists are in ordinal path order, so any added, missing or changed file differs
            // at some index.
            var found = UpdateFiles.Inventory(dir);
            if (release.version != version || listed == null || listed.Length != found.Length) return null;
            for (int i = 0; i < found.Length; i++)
                if (listed[i] == null || listed[i].path != found[i].path || listed[i].sha256 != found[i].sha256 || listed[i].size != found[i].size) return null;
            string exe = Path.Combine(dir, "elvivel.exe");
            return File.Exists(exe) ? exe : null;
        } catch (Exception) {
            // Any unreadable, unsigned or altered folder counts as not verified.
            return null;
        }
    }
}
}
