/*
 * Turns user-chosen executable paths into groups, each holding a root program plus the companion
 * processes that must be handled with it. Resolve validates the roots through
 * ProcessRouting.ValidateApplications. When any root is a launcher or LC.exe, it gathers companion
 * executables, either from the caller or from registry uninstall entries, and filters them through
 * SafeCompanions. Each root gains its sibling browser helper, and launcher and LC.exe roots pull
 * each other in. One shared set counts distinct paths across all groups against a limit of 32, and
 * ResolvePaths flattens the groups into one list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldeVia {
  internal static class ApplicationGroups {
    /// <summary>
    /// File name looked for beside each root and beside each launcher companion; it is added only
    /// where such a file exists.
    /// </summary>
    internal const string PrivateCefHelper = "CefSharp.BrowserSubprocess.exe";

    internal static ApplicationGroup[] Resolve(IEnumerable<string> roots, bool requireFiles) {
      // Passing null means companions are read from the registry, but only when a qualifying root
      // is present.
      return Resolve(roots, requireFiles, null);
    }

    internal static ApplicationGroup[] Resolve(
      IEnumerable<string> roots,
      bool requireFiles,
      IEnumerable<string> knownCompanionExecutables)
    {
      var validated = ProcessRouting.ValidateApplications(roots, requireFiles);
      // Companions are computed only when some root can use them, so the registry scan is skipped
      // otherwise.
      bool hasNcRoot = validated.Any(IsNcRoot);
      // A null argument falls back to the registry, while an empty sequence yields no companions
      // at all.
      var companions = hasNcRoot
        ? SafeCompanions(knownCompanionExecutables ?? RegisteredNcExecutables())
        : new string[0];
      var groups = new List<ApplicationGroup>();
      var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var root in validated) {
        // Rejects a root that is a directory or that has a reparse point anywhere along its path;
        // HasReparseComponent can also throw on access errors.
        if (Directory.Exists(root) || HasReparseComponent(root)) {
          throw new InvalidOperationException("程序不能位于符号链接、目录联接或其他重解析路径中，请选择实际 .exe 文件。");
        }
        var members = new List<string> { root };
        // Roots bypass AddFile, so they are counted here directly.
        accepted.Add(root);
        AddFile(members, accepted, Path.Combine(Path.GetDirectoryName(root), PrivateCefHelper));
        if (IsPurple(root)) {
          AddFile(members, accepted, Path.Combine(Path.GetDirectoryName(root), "purple-agent", "purple-agent.exe"));
          // A launcher root takes in every LC.exe companion found.
          foreach (var companion in companions.Where(path => Path.GetFileName(path)
                                                                  .Equals("LC.exe", StringComparison.OrdinalIgnoreCase))) {
            AddFile(members, accepted, companion);
          }
        }
        if (Path.GetFileName(root).Equals("LC.exe", StringComparison.OrdinalIgnoreCase)) {
          // For example, with root C:\A\LC.exe and companion C:\P\Purple.exe, the members are
          // LC.exe, C:\A's helper, Purple.exe, C:\P's helper and
          // C:\P\purple-agent\purple-agent.exe, with each added only if present.
          foreach (var companion in companions.Where(IsPurple)) {
            AddFile(members, accepted, companion);
            AddFile(members, accepted, Path.Combine(Path.GetDirectoryName(companion), PrivateCefHelper));
            AddFile(members, accepted, Path.Combine(Path.GetDirectoryName(companion), "purple-agent", "purple-agent.exe"));
          }
        }
        // The count is cumulative over all groups so far, and a path shared by two groups counts
        // once because the set ignores case. Exceeding 32 aborts the whole call with no partial
        // result.
        if (accepted.Count > 32) {
          throw new InvalidOperationException("加入关联进程后超过 32 个程序，请减少所选启动器或游戏。");
        }
        groups.Add(new ApplicationGroup(root, members));
      }
      return groups.ToArray();
    }

    internal static string[] ResolvePaths(IEnumerable<string> roots, bool requireFiles) {
      // Distinct is needed because a companion can appear in several groups.
      return Resolve(roots, requireFiles).SelectMany(group => group.Members)
                                         .Distinct(StringComparer.OrdinalIgnoreCase)
                                         .ToArray();
    }

    internal static string[] ResolvePaths(
      IEnumerable<string> roots,
      bool requireFiles,
      IEnumerable<string> knownCompanionExecutables)
    {
      return Resolve(roots, requireFiles, knownCompanionExecutables)
        .SelectMany(group => group.Members)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    private static bool IsPurple(string path) {
      return new[] { "Purple.exe", "PurpleLauncher.exe" }
        .Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsNcRoot(string path) {
      return IsPurple(path) || Path.GetFileName(path)
                                    .Equals("LC.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing files and files behind reparse points are dropped silently. The duplicate check
    /// covers only the current group; cross-group duplicates are absorbed by accepted.
    /// </summary>
    private static void AddFile(List<string> members, HashSet<string> accepted, string path) {
      if (File.Exists(path) && !HasReparseComponent(path) &&
          !members.Contains(path, StringComparer.OrdinalIgnoreCase)) {
        members.Add(path);
        accepted.Add(path);
      }
    }

    private static string[] SafeCompanions(IEnumerable<string> candidates) {
      var safe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      int inspected = 0;
      foreach (var path in candidates ?? Enumerable.Empty<string>()) {
        // At most 128 candidates are examined, with rejected ones counted too; any beyond that are
        // ignored.
        if (++inspected > 128) {
          break;
        }
        try {
          // Each candidate is validated on its own and must exist, so one bad entry is swallowed
          // by the catches below without affecting the rest.
          string[] validated = ProcessRouting.ValidateApplications(new[] { path }, true);
          // Only launcher or LC.exe file names survive, whatever paths the caller or the registry
          // supplied.
          if (IsNcRoot(validated[0]) && !HasReparseComponent(validated[0])) {
            safe.Add(validated[0]);
          }
        } catch (InvalidOperationException) {
        } catch (ArgumentException) {
        } catch (IOException) {
        } catch (System.Security.SecurityException) {
        }
      }
      return safe.ToArray();
    }

    internal static string[] RegisteredNcExecutables() {
      var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Scans both hives in both registry views; the same path reported by several views is kept
      // once by the set.
      foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
          try {
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var uninstall = root.OpenSubKey(
              @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false)) {
              if (uninstall == null) {
                continue;
              }
              // Limits each view to 4096 uninstall entries.
              foreach (string name in uninstall.GetSubKeyNames().Take(4096)) {
                // A subkey that cannot be read or holds a malformed path is skipped alone, so the
                // entries after it in the same view are still examined.
                try {
                  using (var app = uninstall.OpenSubKey(name, false)) {
                    if (app == null) {
                      continue;
                    }
                    string publisher = app.GetValue("Publisher") as string ?? "";
                    string displayName = app.GetValue("DisplayName") as string ?? "";
                    // The publisher must contain one of three spellings, matched
                    // case-insensitively.
                    if (publisher.IndexOf("NCSOFT", StringComparison.OrdinalIgnoreCase) < 0 &&
                        publisher.IndexOf("NC SOFT", StringComparison.OrdinalIgnoreCase) < 0 &&
                        publisher.IndexOf("엔씨소프트", StringComparison.OrdinalIgnoreCase) < 0) {
                      continue;
                    }
                    bool purple = displayName.IndexOf("PURPLE", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool lineage =
                      displayName.IndexOf("Lineage Classic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      displayName.IndexOf("LineageClassic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      displayName.IndexOf("리니지 클래식", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!purple && !lineage) {
                      continue;
                    }
                    string installLocation = app.GetValue("InstallLocation") as string;
                    // Only a rooted local InstallLocation is used, and UNC paths starting with \\
                    // are refused. The executable locations here are guesses; nonexistent ones are
                    // removed later by SafeCompanions.
                    if (!string.IsNullOrWhiteSpace(installLocation) && Path.IsPathRooted(installLocation) &&
                        !installLocation.StartsWith("\\\\", StringComparison.Ordinal)) {
                      if (purple) {
                        found.Add(Path.Combine(installLocation, "Purple.exe"));
                      }
                      if (lineage) {
                        found.Add(Path.Combine(installLocation, "LC.exe"));
                        found.Add(Path.Combine(installLocation, "Lineage Classic", "LC.exe"));
                      }
                    }
                    string displayIcon = app.GetValue("DisplayIcon") as string;
                    if (!string.IsNullOrWhiteSpace(displayIcon)) {
                      displayIcon = displayIcon.Trim();
                      // For example, "C:\P\Purple.exe",0 gives C:\P\Purple.exe, and C:\P\LC.exe,0
                      // gives C:\P\LC.exe. A lone or empty pair of quotes gives "", which then
                      // fails the name check below.
                      if (displayIcon[0] == '"') {
                        int quote = displayIcon.IndexOf('"', 1);
                        displayIcon = quote > 1 ? displayIcon.Substring(1, quote - 1) : "";
                      } else {
                        int comma = displayIcon.LastIndexOf(',');
                        if (comma >= 0) {
                          displayIcon = displayIcon.Substring(0, comma).Trim();
                        }
                      }
                      if ((purple && IsPurple(displayIcon)) ||
                          (lineage && Path.GetFileName(displayIcon)
                                          .Equals("LC.exe", StringComparison.OrdinalIgnoreCase))) {
                        found.Add(displayIcon);
                      }
                    }
                  }
                } catch (System.Security.SecurityException) {
                } catch (UnauthorizedAccessException) {
                } catch (IOException) {
                } catch (ArgumentException) {
                }
              }
            }
          } catch (System.Security.SecurityException) {
          } catch (UnauthorizedAccessException) {
          } catch (IOException) {
          } catch (ArgumentException) {
          }
        }
      }
      // Registry results pass through the same validation and 128-entry limit as caller-supplied
      // candidates.
      return SafeCompanions(found);
    }

    /// <summary>
    /// Walks from the full path up to the drive root, testing each component's attributes. Missing
    /// components are skipped, so a nonexistent path is reported as false unless an existing
    /// ancestor is a reparse point. Access and I/O failures become InvalidOperationException, so
    /// callers cannot treat them as a plain false.
    /// </summary>
    private static bool HasReparseComponent(string path) {
      string current = Path.GetFullPath(path);
      while (!string.IsNullOrEmpty(current)) {
        try {
          if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
            return true;
          }
        } catch (FileNotFoundException) {
        } catch (DirectoryNotFoundException) {
        } catch (UnauthorizedAccessException exception) {
          throw new InvalidOperationException("无法验证程序路径权限，请重新选择实际程序文件。", exception);
        } catch (IOException exception) {
          throw new InvalidOperationException("无法验证程序路径，请重新选择实际程序文件。", exception);
        }
        current = Path.GetDirectoryName(current);
      }
      return false;
    }
  }

  /// <summary>
  /// Holds a process id together with its start time in UTC; both are fixed at construction.
  /// </summary>
  internal sealed class ApplicationLaunchedProcess {
    internal readonly int ProcessId;
    internal readonly DateTime StartTimeUtc;
    internal ApplicationLaunchedProcess(int processId, DateTime startTimeUtc) {
      ProcessId = processId;
      StartTimeUtc = startTimeUtc;
    }
  }
}
