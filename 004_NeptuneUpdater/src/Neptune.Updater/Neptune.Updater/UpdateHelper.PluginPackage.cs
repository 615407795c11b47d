/*
 * Installs one plugin package. It downloads the latest zip with the readSecret token into a temp
 * folder beside the code folder. When the plugin is already installed, it backs up the current
 * code folder. It checks that every zip entry stays inside the target, then replaces the code
 * folder with the extracted contents. Failures are logged and rethrown as exceptions with a short
 * message, and the finally block removes the downloaded zip.
 */
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Ionic.Zip;
using Neptune.Common;
using Neptune.Log;
using Neptune.Update.Common;

namespace Neptune.Updater
{
    partial class UpdateHelper
    {
        public static async Task UpdateAsync(LocalPluginInfo pluginInfo)
        {
            // Temp and backup are siblings of the code folder. For code path C:\p\code and plugin
            // A at 1.2, the download lands at C:\p\code\..\temp\A_1.2.zip, which resolves to
            // C:\p\temp\A_1.2.zip.
            var tempDirectory = pluginInfo.LocalCodePath + "\\..\\temp";

            CreateDirectoryIfNotExist(tempDirectory);
            var tempFile = string.Format("{0}\\{1}_{2}.zip", tempDirectory, pluginInfo.Name, pluginInfo.LatestVersion.Version);

            try
            {
                var token = "token " + ConfigurationManager.AppSettings["readSecret"];
                using (var response = await HttpUtil.GetRawAsync(pluginInfo.LatestVersion.Feed, authToken: token))
                {
                    using (var fileStream = new FileStream(tempFile, FileMode.Create))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }
                }

                // The backup is named from the installed manifest's name and version rather than
                // the latest version, so it records what is being replaced.
                if (pluginInfo.State == PluginState.Installed)
                {
                    var backupDirectory = pluginInfo.LocalCodePath + "\\..\\backup";
                    CreateDirectoryIfNotExist(backupDirectory);
                    using (var zip = new ZipFile())
                    {
                        zip.AddDirectory(pluginInfo.LocalCodePath);
                        zip.Save(string.Format("{0}\\{1}_{2}.zip", backupDirectory, pluginInfo.Manifest.Name, pluginInfo.Manifest.Version));
                    }
                }

                using (ZipFile zip = new ZipFile(tempFile))
                {
                    // Validation happens before the old folder is touched, so a rejected archive
                    // leaves the current install in place.
                    EnsureEntriesWithin(zip, pluginInfo.LocalCodePath);

                    if (Directory.Exists(pluginInfo.LocalCodePath))
                    {
                        // Moving the folder away and back fails when a file inside is locked or
                        // rights are missing. That stops the update before anything is deleted.
                        WritePermissionCheck(pluginInfo.LocalCodePath);
                        DeleteDirectoryIfExist(pluginInfo.LocalCodePath);
                    }

                    CreateDirectoryIfNotExist(pluginInfo.LocalCodePath);
                    zip.ExtractAll(pluginInfo.LocalCodePath);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new System.Exception("网络访问故障");
            }
            catch(System.Exception ex)
            {
                LogManager.ErrorLogger.Error(string.Format("install plugin {0} version:{1} failed. error:{2}", pluginInfo.Name, pluginInfo.LatestVersion.Version, ex));
                throw new System.Exception("未知错误: "+ex.Message);
            }
            finally
            {
                // Runs on success and on every failure, so no downloaded zip is left in temp.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        private static void EnsureEntriesWithin(ZipFile zip, string targetDirectory)
        {
            // The added separator stops a sibling such as C:\p\code2 from passing a prefix check
            // against C:\p\code. For example, entry ..\x.dll resolves to C:\p\x.dll, which lacks
            // the prefix C:\p\code\, so the check throws.
            var basePath = Path.GetFullPath(targetDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipEntry entry in zip)
            {
                var entryPath = Path.GetFullPath(Path.Combine(basePath, entry.FileName));
                if (!entryPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(string.Format("zip entry {0} is outside the target directory", entry.FileName));
                }
            }
        }

        private static void WritePermissionCheck(string folderPath)
        {
            var tempFolder = folderPath + ".test";
            Directory.Move(folderPath, tempFolder);
            Directory.Move(tempFolder, folderPath);
        }

        private static  void CreateDirectoryIfNotExist(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private static  void DeleteDirectoryIfExist(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path,true);
            }
        }
    }
}
