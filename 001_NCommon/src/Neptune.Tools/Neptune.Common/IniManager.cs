using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using System.Security.Cryptography;
using System;

namespace Neptune.Common
{
    /// <summary>
    /// Static wrappers over the Win32 private-profile functions. Every method first creates the
    /// file, and its folder if missing, so callers never need to prepare the path.
    /// </summary>
    public class IniManager
    {
        /// <summary>
        /// 读写INI文件的API函数
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="def"></param>
        /// <param name="retVal"></param>
        /// <param name="size"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern void GetWindowsDirectory(StringBuilder WinDir, int count);

        /// <summary>
        /// 声明读写INI文件的API函数
        /// </summary>
        /// <param name="sFilePath">读或写的ini文件的绝对路径</param>
        /// <param name="Section">节点的名称</param>
        /// <param name="Key">要读或者写的key</param>
        /// <param name="sDefault">默认值</param>
        /// <returns>key没有的话，没有就输出默认值</returns>
        public static string IniReadValue(string sFilePath, string Section, string Key, string sDefault)
        {
            // Initially, a file is created if not exists  
            if (!File.Exists(sFilePath))
            {
                // The folder must exist before File.Create, which throws
                // DirectoryNotFoundException on a missing folder.
                var fileInfo = new FileInfo(sFilePath);
                var dirName = fileInfo.DirectoryName;
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                // Create a file to write to.  
                File.Create(sFilePath).Dispose();
            }
            // Values longer than 254 characters are cut: GetPrivateProfileString truncates to size
            // minus one and ends with a null. A 300-character value comes back as its first 254.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, sDefault, temp, 255, sFilePath);
            // Whitespace around the stored value is dropped. Section and key names match
            // case-insensitively.
            return temp.ToString().Trim();

        }


        public static void IniWriteValue(string sFilePath, string Section, string Key, string Value)
        {
            // Initially, a file is created if not exists  
            if (!File.Exists(sFilePath))
            {
                var fileInfo = new FileInfo(sFilePath);
                var dirName = fileInfo.DirectoryName;
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                // Create a file to write to.  
                File.Create(sFilePath).Dispose();
            }
            WritePrivateProfileString(Section, Key, Value, sFilePath);
        }

        public static void DeleteKey(string sFilePath, string Section, string Key)
        {
            // Initially, a file is created if not exists  
            if (!File.Exists(sFilePath))
            {
                var fileInfo = new FileInfo(sFilePath);
                var dirName = fileInfo.DirectoryName;
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                // Create a file to write to.  
                File.Create(sFilePath).Dispose();
            }
            // A null value makes WritePrivateProfileString remove the key line itself.
            WritePrivateProfileString(Section, Key, null, sFilePath);
        }
        #region  加密解密

        public static string sKey = "KEY_HERE";

        #endregion
    }
}
