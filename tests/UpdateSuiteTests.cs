extern alias launcher;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using ZaldeVia;
using ZaldeVia.Updates;

namespace ZaldeVia.Tests
{
    public class UpdateSuiteTests
    {
        /// <summary>
        /// WPF windows need an STA thread and xunit runs tests on MTA threads, so the suite runs on
        /// its own STA thread and its first failure is rethrown here. The suite ends in
        /// UpdatePresentation, which builds a WPF DesktopApp; Mono has no WPF, so there only the
        /// missing WPF assembly, met after the last check before UpdatePresentation, may end it.
        /// </summary>
        [Fact]
        public void UpdateSuite()
        {
            Exception error = null;
            string last = null;
            var thread = new Thread(() => { try { UpdateTests.Run((ok, name) => { Assert.True(ok, name); last = name; }); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            var missing = error as FileNotFoundException;
            if (Type.GetType("Mono.Runtime") != null && last == "updater quotes executable paths and trailing backslashes safely" && missing != null && missing.FileName.StartsWith("PresentationFramework", StringComparison.Ordinal)) return;
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        [Fact]
        public void LauncherApplyMakesPendingVerifiedVersionCurrent()
        {
            Apply(false, (next, state) =>
            {
                Assert.EndsWith(Path.Combine("versions", "1.5.8.0", "elvivel.exe"), next);
                Assert.True(state.current == "1.5.8.0" && state.previous == "1.5.7.0" && state.pending == null && state.failed == null);
            });
        }

        [Fact]
        public void LauncherApplyMarksAnAlteredPendingVersionFailed()
        {
            Apply(true, (started, state) =>
            {
                Assert.EndsWith(Path.Combine("versions", "1.5.7.0", "elvivel.exe"), started);
                Assert.True(state.current == "1.5.7.0" && state.pending == null && state.failed == "1.5.8.0");
            });
        }

        /// <summary>
        /// The test's own publisher key, made once because RSA-3072 generation is slow under Mono;
        /// its public half stands in for UpdateTrust.xml.
        /// </summary>
        static readonly RSACryptoServiceProvider Publisher = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };

        /// <summary>
        /// Installs 1.5.7.0 as current and 1.5.8.0 as pending on a temporary root through
        /// UpdateFiles.Install, optionally drops a file into the pending folder, then runs the
        /// launcher's --apply selection with the test's own key.
        /// </summary>
        static void Apply(bool tamper, Action<string, UpdateState> verify)
        {
            var root = Path.Combine(Path.GetTempPath(), "ZaldeVia-launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                foreach (var version in new[] { "1.5.7.0", "1.5.8.0" })
                {
                    var zip = Path.Combine(root, version + ".zip");
                    using (var output = File.Create(zip))
                    using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                    using (var writer = new StreamWriter(archive.CreateEntry("elvivel.exe").Open())) writer.Write(version);
                    var release = new Release { product = "ZaldeVia", channel = "stable", version = version, minLauncher = "1.0.0.0", revision = 1, size = new FileInfo(zip).Length, sha256 = UpdatePolicy.Hash(zip), url = "https://update-host.example/updates/releases/" + version + "/ZaldeVia-x64.zip", published = DateTime.UtcNow.AddMinutes(-1).ToString("O"), expires = DateTime.UtcNow.AddDays(7).ToString("O"), notes = "" };
                    var payload = Encoding.UTF8.GetBytes(UpdatePolicy.Json(release));
                    var envelope = UpdatePolicy.Json(new SignedRelease { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Publisher.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
                    UpdateFiles.Install(zip, envelope, release, Path.Combine(root, "versions", version));
                }
                if (tamper) File.WriteAllText(Path.Combine(root, "versions", "1.5.8.0", "extra.dll"), "not listed");
                var statePath = Path.Combine(root, "state.json");
                UpdateFiles.WriteState(statePath, new UpdateState { current = "1.5.7.0", pending = "1.5.8.0", highestRevision = 1 });
                var started = launcher::ZaldeVia.UpdateLauncher.Select(root, Publisher.ToXmlString(false), true);
                verify(started, UpdateFiles.ReadState(statePath));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
