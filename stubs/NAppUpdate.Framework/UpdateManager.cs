// Stand-in for NAppUpdate.Framework's UpdateManager (the package is not served by NuGet).
// The feed is XML: <Feed><File path="relative to the application folder" url="download, relative to the feed" version="1.2.0.0" /></Feed>.
// A file is an update when its local copy is missing or has a lower file version (one without a file version is kept); updates are applied in place,
// a file that is already there (the running program too) being renamed aside to *.NAppUpdate.old first, as Windows allows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NAppUpdate.Framework.Sources;

namespace NAppUpdate.Framework
{
    public class UpdateManager
    {
        private const string SetAsideSuffix = ".NAppUpdate.old";
        private readonly string _appFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _tempFolder = Path.Combine(Path.GetTempPath(), "NAppUpdate");
        private List<XElement> _updates = new List<XElement>();

        public static UpdateManager Instance { get; } = new UpdateManager();

        public SimpleWebSource UpdateSource { get; set; }

        public int UpdatesAvailable => _updates.Count;

        public void CheckForUpdates()
        {
            _updates = XDocument.Parse(UpdateSource.GetUpdatesFeed()).Root.Elements("File")
                .Where(IsUpdate)
                .ToList();
        }

        public IAsyncResult BeginPrepareUpdates(AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(_ => PrepareUpdates(), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public void EndPrepareUpdates(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public void ApplyUpdates()
        {
            foreach (var prepared in Directory.GetFiles(_tempFolder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(_appFolder, prepared.Substring(_tempFolder.Length + 1));
                if (File.Exists(target))
                    File.Move(target, target + SetAsideSuffix);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(prepared, target);
            }
            _updates.Clear();
        }

        public void CleanUp()
        {
            if (Directory.Exists(_tempFolder))
                Directory.Delete(_tempFolder, true);
            foreach (var old in Directory.GetFiles(_appFolder, "*" + SetAsideSuffix, SearchOption.AllDirectories))
                File.Delete(old);
        }

        /// <summary>
        /// Empty in this stub. In NAppUpdate it restores update state saved before the framework
        /// restarted the application.
        /// </summary>
        public void ReinstateIfRestarted()
        {
            // Updates are applied in place without a restart, so no state is ever left pending to reinstate.
        }

        private void PrepareUpdates()
        {
            foreach (var file in _updates)
            {
                var target = Path.Combine(_tempFolder, (string)file.Attribute("path"));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                UpdateSource.GetData((string)file.Attribute("url"), target);
            }
        }

        private bool IsUpdate(XElement file)
        {
            var local = Path.Combine(_appFolder, (string)file.Attribute("path"));
            if (!File.Exists(local))
                return true;
            var version = FileVersionInfo.GetVersionInfo(local).FileVersion;
            return version != null && new Version(version) < new Version((string)file.Attribute("version"));
        }
    }
}
