/*
 * Holds the plugin actions the UI calls and the updater's own self-update. It deletes a plugin
 * folder, and it confirms and installs a plugin together with its dependencies. It also checks a
 * feed through NAppUpdate's UpdateManager singleton. Self-update reports Success, NoUpdate or
 * Failed instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Sources;
using Neptune.Log;

namespace Neptune.Updater
{
    public partial class UpdateHelper
    {
        public static void DeletePlugin(string pluginPath)
        {
            // A null or empty path is a silent no-op. Otherwise the folder is deleted recursively,
            // which throws if the folder does not exist.
            if (string.IsNullOrEmpty(pluginPath))
                return;
            Directory.Delete(pluginPath, true);
        }

        public static async Task<bool> UpdatePlugins(LocalPluginInfo plugin)
        {

            var messageContent = string.Format("插件：\t {0}\n描述：\t {1}\n版本：\t {2}\n依赖项：\n", plugin.DisplayName, plugin.Description,
                plugin.LatestVersion.Version);

            var deps = "";
            foreach (var dep in plugin.Dependencies)
            {
                deps += string.Format("{0} ({1})\n",dep.Name,dep.LatestVersion.Version);
            }

            messageContent += string.IsNullOrEmpty(deps) ? "无": deps;

            // The count includes the plugin itself: two dependencies give 3.
            messageContent += string.Format("\n是否升级{0}个插件", plugin.Dependencies.Count+1);

            if (MessageBox.Show(messageContent, "有可用更新", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Dependencies install one at a time in list order before the plugin. An exception
                // from any UpdateAsync propagates, leaving earlier ones installed and the plugin
                // itself not updated.
                foreach (var dep in plugin.Dependencies)
                {
                    await UpdateAsync(dep);
                }

                await UpdateAsync(plugin);
                return true;
            }
            else
            {
                return false;
            }
        }

        public static async Task<UpdateStatus> UpdatePluginAsync(string source)
        {
                try
                {
                    UpdateManager.Instance.UpdateSource = new SimpleWebSource(source);
                    UpdateManager.Instance.CleanUp();
                    UpdateManager.Instance.CheckForUpdates();
                    if (UpdateManager.Instance.UpdatesAvailable > 0)
                    {
                        MessageBox.Show("发现新版本,开始自动更新");
                        // FromAsync wraps the Begin/End pair in a Task, so the handler awaits
                        // preparation instead of blocking. ApplyUpdates runs only after
                        // preparation completes.
                        await Task.Factory.FromAsync(
                            UpdateManager.Instance.BeginPrepareUpdates,
                            UpdateManager.Instance.EndPrepareUpdates, null);

                        UpdateManager.Instance.ApplyUpdates();
                        return UpdateStatus.Success;
                    }
                    else
                    {
                        return UpdateStatus.NoUpdate;
                    }
                }
                catch (Exception ex)
                {
                    var errorMsg = string.Format("自动更新失败, 错误信息/: {0}", ex);
                    MessageBox.Show(errorMsg);
                    LogManager.ErrorLogger.Error(errorMsg);
                    return UpdateStatus.Failed;
                }
        }
    }
}
