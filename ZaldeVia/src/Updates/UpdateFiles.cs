using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldeVia.Updates {
/// <summary>
/// The update folders under UpdatePolicy.Root: state.json, downloads and one verified folder per
/// version. The launcher compiles this file in as well, so it uses nothing outside
/// UpdateBootstrap.cs.
/// </summary>
internal static class UpdateFiles {
    /// <summary>
    /// Metadata that Install adds beside the package files; a package may not bring its own.
    /// </summary>
    internal const string ReleaseFile = "release.json", InventoryFile = "files.json";
    internal const int MaxMetadata = 256 * 1024;

    public static void Initialize() {
        // Root first, so the two sub-folders inherit its protected ACL when they are created.
        foreach (var path in new[] { UpdatePolicy.Root, Path.Combine(UpdatePolicy.Root, "downloads"), Path.Combine(UpdatePolicy.Root, "versions") }) {
            RejectReparse(path);
            // An existing folder is checked rather than rewritten: the installer may own it, and
            // a folder that others can write must stop the update instead of being silently used.
            if (Directory.Exists(path)) CheckAcl(Directory.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access));
            else Directory.CreateDirectory(path, FolderSecurity());
        }
    }

    public static UpdateState LoadState() { return ReadState(UpdatePolicy.StatePath); }
    public static void SaveState(UpdateState state) { WriteState(UpdatePolicy.StatePath, state); }

    /// <summary>
    /// A missing file is a fresh state; nothing is created, because the update check may run
    /// before Root exists.
    /// </summary>
    internal static UpdateState ReadState(string file) {
        if (!File.Exists(file)) return new UpdateState();
        return UpdatePolicy.ReadJson<UpdateState>(ReadText(file)) ?? new UpdateState();
    }

    internal static void WriteState(string file, UpdateState state) { WriteAtomic(file, UpdatePolicy.Json(state)); }

    public static void Install(string archive, string envelope, Release release) { Install(archive, envelope, release, UpdatePolicy.VersionPath(release.version)); }

    /// <summary>
    /// Extracts into a sibling staging folder and moves it into place only when complete, so the
    /// launcher never sees a half-written version folder.
    /// </summary>
    internal static void Install(string archive, string envelope, Release release, string target) {
        UpdatePolicy.VerifyPackage(archive, release);
        target = Path.GetFullPath(target);
        RejectReparse(target);
        string staging = target + ".stage-" + Guid.NewGuid().ToString("N");
        try {
            ExtractCore(archive, staging, p => Directory.CreateDirectory(p));
            // The inventory is taken from what was actually written, before the metadata joins it.
            string inventory = UpdatePolicy.Json(Inventory(staging));
            // The launcher reads files.json through the same 256 KiB bound, so a larger list
            // would install a version that can never start.
            if (Encoding.UTF8.GetByteCount(inventory) > MaxMetadata) throw new InvalidDataException("更新包文件过多。");
            WriteAtomic(Path.Combine(staging, ReleaseFile), envelope);
            WriteAtomic(Path.Combine(staging, InventoryFile), inventory);
            // A folder of the same version is a leftover of an earlier attempt that never became
            // current (IsNewer refuses the running version), so it is replaced.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
        } finally {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// The window runs elevated and starts this file with its token, so a launcher that a normal
    /// user could replace or redirect would run their code as administrator.
    /// </summary>
    public static void Trust(string path) {
        path = Path.GetFullPath(path);
        RejectReparse(path);
        if (!File.Exists(path)) throw new InvalidOperationException("更新启动程序不存在，请重新安装。");
        CheckAcl(File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Access));
        // Whoever may write the folder can delete the file and put another in its place.
        CheckAcl(Directory.GetAccessControl(Path.GetDirectoryName(path), AccessControlSections.Owner | AccessControlSections.Access));
    }

    static readonly Regex Reserved = new Regex(@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts only a plain relative path with '/' separators that means the same file on every
    /// Windows API, and returns it unchanged.
    /// </summary>
    public static string RelativePath(string path) {
        if (string.IsNullOrEmpty(path) || path.Length > 240) throw new InvalidDataException("更新包文件名无效。");
        foreach (var c in path) if (c < 0x20 || "\\:*?\"<>|".IndexOf(c) >= 0) throw new InvalidDataException("更新包文件名无效。");
        // An empty segment also covers a leading '/' and "a//b"; a trailing dot or space covers
        // "." and "..", which Windows would otherwise strip or resolve.
        foreach (var segment in path.Split('/'))
            if (segment.Length == 0 || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) || Reserved.IsMatch(segment)) throw new InvalidDataException("更新包文件名无效。");
        if (path.Equals(ReleaseFile, StringComparison.OrdinalIgnoreCase) || path.Equals(InventoryFile, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包不能包含保留的说明文件。");
        return path;
    }

    /// <summary>
    /// Every entry is checked before the first byte is written, so a bad package leaves at most
    /// an empty destination. Directories are made only through mkdir.
    /// </summary>
    public static void ExtractCore(string zip, string dest, Action<string> mkdir) {
        dest = Path.GetFullPath(dest);
        RejectReparse(dest);
        using (var archive = ZipFile.OpenRead(zip)) {
            var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            foreach (var entry in archive.Entries) {
                // A name ending in '/' is a folder entry; it only adds its folder.
                bool folder = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                string name = RelativePath(folder ? entry.FullName.Substring(0, entry.FullName.Length - 1) : entry.FullName);
                for (int slash = name.IndexOf('/'); slash >= 0; slash = name.IndexOf('/', slash + 1)) folders.Add(name.Substring(0, slash));
                if (folder) { folders.Add(name); continue; }
                // Case-insensitive keys, because Windows would write both names to one file.
                if (files.ContainsKey(name)) throw new InvalidDataException("更新包含有重复文件。");
                files.Add(name, entry);
                expanded += entry.Length;
                if (expanded > UpdatePolicy.MaxExpanded) throw new InvalidDataException("更新包解压后过大。");
            }
            if (files.Keys.Any(folders.Contains)) throw new InvalidDataException("更新包中的文件与目录同名。");
            if (!files.ContainsKey("elvivel.exe")) throw new InvalidDataException("更新包缺少主程序。");

            mkdir(dest);
            // Sorted, so a parent folder is always made before its children.
            foreach (var folder in folders.OrderBy(f => f, StringComparer.Ordinal)) mkdir(Target(dest, folder));
            foreach (var item in files) {
                using (var input = item.Value.Open())
                using (var output = new FileStream(Target(dest, item.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[81920]; long written = 0; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        // The declared size was summed above; a stream that yields more than it
                        // declared is refused rather than trusted.
                        written += read;
                        if (written > item.Value.Length) throw new InvalidDataException("更新包文件大小不符。");
                        output.Write(buffer, 0, read);
                    }
                    if (written != item.Value.Length) throw new InvalidDataException("更新包文件大小不符。");
                    output.Flush(true);
                }
            }
        }
    }

    /// <summary>
    /// One entry per file below dir in ordinal path order, without the two metadata files, so
    /// files.json can be compared with a fresh inventory entry by entry.
    /// </summary>
    public static FileDigest[] Inventory(string dir) {
        dir = Path.GetFullPath(dir);
        RejectReparse(dir);
        var result = new List<FileDigest>();
        var pending = new Stack<string>(); pending.Push(dir);
        while (pending.Count > 0) {
            var current = pending.Pop();
            foreach (var entry in new DirectoryInfo(current).GetFileSystemInfos()) {
                // A link inside a version folder could point the hashed files anywhere.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新目录不能包含重解析路径。");
                if (entry is DirectoryInfo) { pending.Push(entry.FullName); continue; }
                string relative = entry.FullName.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                if (relative.Equals(ReleaseFile, StringComparison.OrdinalIgnoreCase) || relative.Equals(InventoryFile, StringComparison.OrdinalIgnoreCase)) continue;
                result.Add(new FileDigest { path = relative, sha256 = UpdatePolicy.Hash(entry.FullName), size = ((FileInfo)entry).Length });
            }
        }
        return result.OrderBy(f => f.path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Bounded before reading; strict UTF-8 so damaged bytes are never silently replaced.
    /// </summary>
    internal static string ReadText(string file) {
        RejectReparse(file);
        if (new FileInfo(file).Length > MaxMetadata) throw new InvalidDataException("更新信息过大。");
        return new UTF8Encoding(false, true).GetString(File.ReadAllBytes(file));
    }

    static void WriteAtomic(string file, string text) {
        RejectReparse(file);
        string temp = file + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var bytes = new UTF8Encoding(false).GetBytes(text);
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    static string Target(string dest, string relative) {
        string target = Path.GetFullPath(Path.Combine(dest, relative.Replace('/', Path.DirectorySeparatorChar)));
        // RelativePath already refuses every escape; this keeps the promise even if it missed one.
        if (!target.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包文件路径越界。");
        return target;
    }

    /// <summary>
    /// Walks from the full path up to its root; parts that do not exist yet are skipped, because
    /// this runs before files are created.
    /// </summary>
    static void RejectReparse(string path) {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录不能包含重解析路径。");
    }

    /// <summary>
    /// Only Administrators, SYSTEM or TrustedInstaller may own the object or hold any right that
    /// changes it; inherit-only entries do not apply to the object itself.
    /// </summary>
    static void CheckAcl(FileSystemSecurity security) {
        const FileSystemRights change = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        var allowed = new[] { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") };
        Func<IdentityReference, bool> trusted = id => allowed.Any(a => a.Equals(id));
        if (!trusted(security.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidOperationException("更新目录权限不安全，请重新安装。");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (rule.FileSystemRights & change) != 0 && !trusted(rule.IdentityReference)) throw new InvalidOperationException("更新目录权限不安全，请重新安装。");
    }

    static DirectorySecurity FolderSecurity() {
        var security = new DirectorySecurity();
        // Protected without inherited entries: Administrators and SYSTEM change, Users only read,
        // and Owner Rights keeps an owner from regaining WRITE_DAC.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-3-4"), FileSystemRights.ReadPermissions, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }
}
}
