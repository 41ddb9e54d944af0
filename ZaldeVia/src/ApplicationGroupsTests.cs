using System;
using System.IO;
using System.Linq;

namespace ZaldeVia
{
    /// <summary>
    /// Checks game grouping on real empty .exe files in a temporary folder. Companions are always
    /// passed in, so no registry is read; nothing outside the folder is changed.
    /// </summary>
    internal static class ApplicationGroupsTests
    {
        public static void Run(Action<bool, string> check)
        {
            string root = Path.Combine(Path.GetTempPath(), "ZaldeVia-groups-test-" + Guid.NewGuid().ToString("N"));
            var none = new string[0];
            try
            {
                string purpleDir = Folder(root, "Purple");
                string purple = Touch(purpleDir, "Purple.exe");
                string cef = Touch(purpleDir, ApplicationGroups.PrivateCefHelper);
                string agent = Touch(Folder(purpleDir, "purple-agent"), "purple-agent.exe");
                string lc = Touch(Folder(root, "Lineage Classic"), "LC.exe");
                string game = Touch(Folder(root, "Game"), "Game.exe");

                var group = ApplicationGroups.Resolve(new[] { purple }, true, new[] { lc }).Single();
                check(group.RootPath == purple && Same(group.Members, purple, cef, agent, lc),
                    "Purple root pulls in its browser helper, agent and known LC");
                group = ApplicationGroups.Resolve(new[] { lc }, true, new[] { purple }).Single();
                check(group.RootPath == lc && Same(group.Members, lc, purple, cef, agent),
                    "LC root pulls in known Purple launcher with its helpers");
                group = ApplicationGroups.Resolve(new[] { game }, true, new[] { purple, lc }).Single();
                check(Same(group.Members, game), "other games take no companions");
                group = ApplicationGroups.Resolve(new[] { purple }, true, none).Single();
                check(Same(group.Members, purple, cef, agent), "empty companion list turns lookup off");
                group = ApplicationGroups.Resolve(new[] { lc }, true, none).Single();
                check(Same(group.Members, lc), "missing helpers are skipped");

                // The second root is spelled in upper case, so its shared helpers repeat the first
                // group's paths in another case.
                string launcher = Touch(purpleDir, "PurpleLauncher.exe");
                string[] flat = ApplicationGroups.ResolvePaths(new[] { purple, launcher.ToUpperInvariant() }, true, none);
                check(flat.Length == 4 && flat[0] == purple && flat[1] == cef && flat[2] == agent &&
                    flat[3].Equals(launcher, StringComparison.OrdinalIgnoreCase),
                    "flattened groups drop repeats ignoring case in first-seen order");

                var invalid = new[] { "bad*.exe", Path.Combine(root, "missing", "LC.exe"), game };
                group = ApplicationGroups.Resolve(new[] { purple }, true, invalid.Concat(new[] { lc })).Single();
                check(Same(group.Members, purple, cef, agent, lc), "invalid, missing and unrelated companions are dropped");
                group = ApplicationGroups.Resolve(new[] { purple }, true,
                    Enumerable.Repeat("bad*.exe", 127).Concat(new[] { lc })).Single();
                check(group.Members.Contains(lc), "128th companion is still inspected");
                group = ApplicationGroups.Resolve(new[] { purple }, true,
                    Enumerable.Repeat("bad*.exe", 128).Concat(new[] { lc })).Single();
                check(!group.Members.Contains(lc), "companions beyond 128 are ignored");

                string folderRoot = Folder(root, "Folder.exe");
                Reject(() => ApplicationGroups.Resolve(new[] { folderRoot }, false, none), check, "directory root is refused");

                // Each game brings its browser helper, so 16 games make 32 paths and 17 make 34.
                string[] many = Enumerable.Range(1, 17).Select(i => {
                    string folder = Folder(root, "Game" + i);
                    Touch(folder, ApplicationGroups.PrivateCefHelper);
                    return Touch(folder, "Game" + i + ".exe");
                }).ToArray();
                check(ApplicationGroups.Resolve(many.Take(16), true, none).Length == 16, "32 paths across groups are accepted");
                Reject(() => ApplicationGroups.Resolve(many, true, none), check, "more than 32 paths across groups are refused");
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static string Folder(string parent, string name)
        {
            string path = Path.Combine(parent, name);
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Touch(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        private static bool Same(string[] actual, params string[] expected)
        {
            return actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase);
        }

        private static void Reject(Action action, Action<bool, string> check, string name)
        {
            bool rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            check(rejected, name);
        }
    }
}
