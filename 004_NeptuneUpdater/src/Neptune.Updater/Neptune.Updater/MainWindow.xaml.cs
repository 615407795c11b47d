/*
 * Runs the updater's startup once the window has loaded. It sets the title from the entry assembly
 * version and, when configured, self-updates from the update server. It then creates the plugin
 * view model, binds it as DataContext and awaits its Load. If loading throws, it logs the error,
 * shows an error box and shuts the application down.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Windows;
using Neptune.Log;

namespace Neptune.Updater
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private PluginMgmtViewModel _vm;
        public MainWindow()
        {
            // Subscribed before InitializeComponent so the handler is attached before the window
            // can load.
            Loaded += MainWindow_Loaded;
            InitializeComponent();
        }

        async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "客户端插件管理器 " + Assembly.GetEntryAssembly().GetName().Version;
            NAppUpdate.Framework.UpdateManager.Instance.ReinstateIfRestarted();

            var autoUpdateUpdater = ConfigurationManager.AppSettings["autoUpdateUpdater"];
            var updateServerUrl = ConfigurationManager.AppSettings["updateServerUrl"];
            // For an updateServerUrl of S the feed is S/api/updater/feed; a trailing slash in the
            // setting gives a double slash.
            var updateFeedUri = string.Format("{0}/api/updater/feed", updateServerUrl);
            // Self-update runs only when the setting equals true, ignoring case; a missing key
            // skips it.
            if (string.Equals("true", autoUpdateUpdater, StringComparison.OrdinalIgnoreCase))
            {
                var status = await UpdateHelper.UpdatePluginAsync(updateFeedUri);
                if (status == UpdateStatus.Failed)
                {
                    Application.Current.Shutdown();
                }
            }

            _vm = new PluginMgmtViewModel();
            DataContext = _vm;

            try
            {
                await _vm.Load();
            }
            catch(Exception ex)
            {
                LogManager.ErrorLogger.Error("加载数据失败, error: "+ex);
                MessageBox.Show("加载数据失败,请检查网络并重启更新器.", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }
    }
}
