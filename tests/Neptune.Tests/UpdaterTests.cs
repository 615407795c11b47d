/*
 * Drives the plugin updater end to end against a TestServer that serves zip packages built in
 * memory. xUnit creates a fresh instance per test, so each test gets its own random temporary
 * root, its own server and empty package and header records. Plugin registers a package and
 * returns a LocalPluginInfo pointing at it. Tests then call UpdateHelper or PluginMgmtViewModel
 * and inspect what landed on disk and which Authorization headers arrived, and Dispose stops the
 * server and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Neptune.Update.Common;
using Neptune.Updater;
using Xunit;

namespace Neptune.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Package bytes keyed by request path, such as /Scanner.zip, filled by Plugin.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Authorization header of every request, in arrival order.
        /// </summary>
        private readonly List<string> _auth = new List<string>();
        private readonly TestServer _server;

        public UpdaterTests()
        {
            _server = new TestServer(c =>
            {
                // Handlers run on separate tasks, so the list is locked.
                lock (_auth) _auth.Add(c.Request.Headers["Authorization"]);
                TestServer.Reply(c, _files[c.Request.Url.AbsolutePath]);
            });
        }

        public void Dispose()
        {
            _server.Dispose();
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        /// <summary>
        /// Arguments alternate entry name and text. For example, Zip("a.txt", "x", "b/c.txt", "y")
        /// builds two entries, and an odd count fails on the missing text.
        /// </summary>
        private static byte[] Zip(params string[] namesAndTexts)
        {
            using (var stream = new MemoryStream())
            {
                // The archive is disposed before ToArray because its central directory is only
                // written on dispose.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    for (var i = 0; i < namesAndTexts.Length; i += 2)
                        using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                            writer.Write(namesAndTexts[i + 1]);
                }
                return stream.ToArray();
            }
        }

        private static string Manifest(string name, string version)
        {
            return "{\"Name\":\"" + name + "\",\"Version\":\"" + version + "\"}";
        }

        private LocalPluginInfo Plugin(string name, string version, byte[] package)
        {
            // Registers the package under the path that the Feed URL below points to.
            _files["/" + name + ".zip"] = package;
            return new LocalPluginInfo
            {
                Name = name,
                LocalCodePath = Path.Combine(_root, name),
                LatestVersion = new VersionInfo { Version = version, Feed = _server.Url + "/" + name + ".zip" },
            };
        }

        private string[] FilesUnderRoot()
        {
            // Returns paths relative to the root, such as Evil/old.dll, for comparing against
            // expected layouts.
            return Directory.GetFiles(_root, "*", SearchOption.AllDirectories).Select(f => f.Substring(_root.Length + 1)).ToArray();
        }

        [Fact]
        public async Task LoadJoinsCatalogueWithInstalledPlugins()
        {
            // pluginFolder comes from the test's app config and may be relative, so it is resolved
            // to a full path before folders are created.
            var folder = Path.GetFullPath(ConfigurationManager.AppSettings["pluginFolder"]);
            Directory.CreateDirectory(Path.Combine(folder, "Core"));
            File.WriteAllText(Path.Combine(folder, "Core", "manifest.json"), Manifest("Core", "1.0"));
            Directory.CreateDirectory(Path.Combine(folder, "Viewer"));
            File.WriteAllText(Path.Combine(folder, "Viewer", "manifest.json"), Manifest("Viewer", "3.0"));
            // Core is installed at 1.0 with 1.1 available. Viewer is installed at its latest 3.0
            // and is not under user control. Scanner is not installed and lists Core and Viewer as
            // components.
            const string catalogue = "[" +
                "{\"Name\":\"Core\",\"AllowUserControl\":true,\"LatestVersion\":{\"Version\":\"1.1\"}}," +
                "{\"Name\":\"Viewer\",\"AllowUserControl\":false,\"LatestVersion\":{\"Version\":\"3.0\"}}," +
                "{\"Name\":\"Scanner\",\"AllowUserControl\":true,\"LatestVersion\":{\"Version\":\"2.0\",\"Components\":[{\"Id\":\"Core\"},{\"Id\":\"Viewer\"}]}}]";
            try
            {
                // Uses the fixed port 18765 rather than a probed one, and expects Load's catalogue
                // request at /api/plugins there; any other path gets an empty body.
                using (new TestServer(c => TestServer.Reply(c, c.Request.Url.AbsolutePath == "/api/plugins" ? catalogue : "", 200), 18765))
                {
                    var vm = new PluginMgmtViewModel();
                    await vm.Load();

                    var core = vm.Plugins.Single(p => p.Name == "Core");
                    var viewer = vm.Plugins.Single(p => p.Name == "Viewer");
                    var scanner = vm.Plugins.Single(p => p.Name == "Scanner");
                    // Core, behind and user-controlled, is expected to be both updatable and
                    // removable.
                    Assert.Equal(new object[] { PluginState.Installed, "1.0", true, true }, new object[] { core.State, core.LocalVersion, core.CanUpdate, core.CanRemove });
                    // Viewer, current and not user-controlled, is offered neither action.
                    Assert.Equal(new object[] { PluginState.Installed, "3.0", false, false }, new object[] { viewer.State, viewer.LocalVersion, viewer.CanUpdate, viewer.CanRemove });
                    // Scanner, not installed, has no local version and can be updated but not
                    // removed.
                    Assert.Equal(new object[] { PluginState.NotInstalled, null, true, false }, new object[] { scanner.State, scanner.LocalVersion, scanner.CanUpdate, scanner.CanRemove });
                    // The expected path is built from the raw config value, not the full path.
                    Assert.Equal(Path.Combine(ConfigurationManager.AppSettings["pluginFolder"], "Scanner"), scanner.LocalCodePath);
                    // Only Core is expected among Scanner's dependencies, though the catalogue
                    // lists Viewer too.
                    Assert.Equal(new[] { core }, scanner.Dependencies);
                    Assert.Empty(core.Dependencies);
                    // IsBusy must be back to false once Load completes.
                    Assert.False(vm.IsBusy);
                }
            }
            finally
            {
                // The plugin folder comes from config and is not under _root, so it is removed
                // here.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task FreshInstallExtractsPackage()
        {
            var plugin = Plugin("Scanner", "2.0", Zip("manifest.json", Manifest("Scanner", "2.0"), "lib/scan.dll", "v2"));

            await UpdateHelper.UpdateAsync(plugin);

            Assert.Equal("v2", File.ReadAllText(Path.Combine(plugin.LocalCodePath, "lib", "scan.dll")));
            Assert.Equal("2.0", ManifestInfo.Parse(File.ReadAllText(Path.Combine(plugin.LocalCodePath, "manifest.json"))).Version);
            // No temporary download or extraction files may be left under the root.
            Assert.DoesNotContain(FilesUnderRoot(), f => f.Contains("temp"));
            // Exactly one request was made, and it carried the expected token header.
            Assert.Equal(new[] { "token s3cret" }, _auth);
        }

        [Fact]
        public async Task UpdateBacksUpAndReplacesInstalledFiles()
        {
            var plugin = Plugin("Core", "1.1", Zip("manifest.json", Manifest("Core", "1.1")));
            // Sets up an installed 1.0 with an extra file and a subfolder that the 1.1 package
            // doesn't contain.
            Directory.CreateDirectory(plugin.LocalCodePath);
            File.WriteAllText(Path.Combine(plugin.LocalCodePath, "manifest.json"), Manifest("Core", "1.0"));
            File.WriteAllText(Path.Combine(plugin.LocalCodePath, "old.dll"), "v1");
            Directory.CreateDirectory(Path.Combine(plugin.LocalCodePath, "lib"));
            File.WriteAllText(Path.Combine(plugin.LocalCodePath, "lib", "a.dll"), "v1");
            plugin.State = PluginState.Installed;
            plugin.Manifest = ManifestInfo.Parse(Manifest("Core", "1.0"));

            await UpdateHelper.UpdateAsync(plugin);

            // old.dll is not in the new package, so the install replaces the folder rather than
            // merging into it.
            Assert.False(File.Exists(Path.Combine(plugin.LocalCodePath, "old.dll")));
            Assert.Equal(Manifest("Core", "1.1"), File.ReadAllText(Path.Combine(plugin.LocalCodePath, "manifest.json")));
            // A backup named after the plugin and its old version is expected somewhere under the
            // root.
            var backup = Directory.GetFiles(_root, "*", SearchOption.AllDirectories).Single(f => f.EndsWith("Core_1.0.zip"));
            // Directory entries have an empty Name and are skipped; the backup must hold all three
            // old files, sorted for comparison.
            using (var zip = ZipFile.OpenRead(backup))
                Assert.Equal(new[] { "lib/a.dll", "manifest.json", "old.dll" }, zip.Entries.Where(e => e.Name != "").Select(e => e.FullName).OrderBy(n => n));
        }

        [Fact]
        public async Task BadPackageOrUnreachableFeedIsRefused()
        {
            // The entry ../evil.txt would land outside the plugin folder.
            var plugin = Plugin("Evil", "1.0", Zip("manifest.json", Manifest("Evil", "1.0"), "../evil.txt", "x"));
            Directory.CreateDirectory(plugin.LocalCodePath);
            File.WriteAllText(Path.Combine(plugin.LocalCodePath, "old.dll"), "v0");
            var ex = await Assert.ThrowsAsync<Exception>(() => UpdateHelper.UpdateAsync(plugin));
            // Only the leading text of the message is fixed.
            Assert.StartsWith("未知错误", ex.Message);
            // The refused package leaves the folder as it was: only old.dll, no evil.txt beside it
            // and no temporary files.
            Assert.Equal(new[] { Path.Combine("Evil", "old.dll") }, FilesUnderRoot());

            // Nothing listens on loopback port 1, so the download fails to connect.
            plugin.LatestVersion.Feed = "http://127.0.0.1:1/Evil.zip";
            ex = await Assert.ThrowsAsync<Exception>(() => UpdateHelper.UpdateAsync(plugin));
            // A connection failure gets its own exact message, distinct from the bad-package one.
            Assert.Equal("网络访问故障", ex.Message);
        }

        [Fact]
        public void DeletePluginRemovesFolder()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Core", "lib"));

            UpdateHelper.DeletePlugin(Path.Combine(_root, "Core"));
            // An empty path must be accepted without throwing.
            UpdateHelper.DeletePlugin("");

            Assert.False(Directory.Exists(Path.Combine(_root, "Core")));
        }
    }
}
