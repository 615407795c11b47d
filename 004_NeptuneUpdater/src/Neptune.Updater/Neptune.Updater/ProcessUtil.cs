/*
 * Stops running Neptune.Host.WinForm processes after the user confirms, killing each in turn with
 * a 100 ms pause between kills. When none are running it does nothing. When the user cancels it
 * throws, which ends the caller's operation at that point.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace Neptune.Updater
{
    public class ProcessUtil
    {
        public static void DetectAndKillContainer()
        {
            var processes = Process.GetProcessesByName("Neptune.Host.WinForm");
            if (processes.Length > 0)
            {
                if(MessageBox.Show("容器服务正在运行,点击确认按钮停止服务","注意",MessageBoxButton.OKCancel)== MessageBoxResult.OK)
                {
                    foreach (var process in processes)
                    {
                        process.Kill();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    throw new System.Exception("用户取消");
                }
            }
        }
    }
}
