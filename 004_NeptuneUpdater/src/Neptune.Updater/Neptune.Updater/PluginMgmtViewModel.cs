/*
 * Fetches the plugin list from the update server and matches each entry against a manifest.json in
 * the configured plugin folder. From that it derives whether the plugin is installed, can be
 * updated or removed, and which other plugins it depends on. The update and remove commands both
 * go through Run, which kills the container process, performs the action and then reloads the list
 * so the flags match the disk again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Neptune.Common;
using Neptune.Update.Common;

namespace Neptune.Updater
{
    public class PluginMgmtViewModel : ViewModelBase
    {
        private IList<LocalPluginInfo> _plugins = new List<LocalPluginInfo>();

        public PluginMgmtViewModel()
        {
            UpdateCommand = new DelegateCommand(p => Run(() => UpdateHelper.UpdatePlugins((LocalPluginInfo)p)));
            RemoveCommand = new DelegateCommand(p => Run(() =>
            {
                UpdateHelper.DeletePlugin(((LocalPluginInfo)p).LocalCodePath);
                return Task.FromResult(true);
            }));
        }

        public DelegateCommand UpdateCommand { get; private set; }

        public DelegateCommand RemoveCommand { get; private set; }

        public IList<LocalPluginInfo> Plugins
        {
            get { return _plugins; }
            private set
            {
                _plugins = value;
                RaisePropertyChanged("Plugins");
            }
        }

        public override async Task Load()
        {
            IsBusy = true;
            try
            {
                var url = string.Format("{0}/api/plugins", ConfigurationManager.AppSettings["updateServerUrl"]);
                var plugins = await HttpUtil.GetAsync<List<LocalPluginInfo>>(url);
                foreach (var plugin in plugins)
                {
                    // Local install path is the configured plugin folder plus the plugin name; the
                    // remove command later deletes this path.
                    plugin.LocalCodePath = Path.Combine(ConfigurationManager.AppSettings["pluginFolder"], plugin.Name);
                    var manifestPath = Path.Combine(plugin.LocalCodePath, "manifest.json");
                    if (File.Exists(manifestPath))
                    {
                        plugin.Manifest = ManifestInfo.Parse(File.ReadAllText(manifestPath));
                        plugin.LocalVersion = plugin.Manifest.Version;
                        plugin.State = PluginState.Installed;
                    }
                    // Plain inequality, so any difference from the server's latest version counts
                    // as updatable, including a plugin with no manifest.
                    plugin.CanUpdate = plugin.LatestVersion.Version != plugin.LocalVersion;
                    plugin.CanRemove = plugin.State == PluginState.Installed && plugin.AllowUserControl;
                }
                // A second pass is needed because a dependency is kept only if its own CanUpdate,
                // set in the first pass, is true. For example, if A lists component B and B's
                // versions match, B is left out.
                foreach (var plugin in plugins)
                {
                    var ids = (plugin.LatestVersion.Components ?? new List<ComponentInfo>()).Select(c => c.Id).ToList();
                    plugin.Dependencies = plugins.Where(p => ids.Contains(p.Name) && p.CanUpdate).ToList();
                }
                // The list is published only after both passes, so bindings see the finished flags
                // in one change notification.
                Plugins = plugins;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// async void, so every failure, including from the reload, must be caught here and shown
        /// rather than escape.
        /// </summary>
        private async void Run(Func<Task> action)
        {
            try
            {
                ProcessUtil.DetectAndKillContainer();
                await action();
                await Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
