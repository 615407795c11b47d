/*
 * Round-trips IniManager on a file in a fresh temporary folder: it writes, reads back, overwrites
 * and deletes, then inspects the raw text.
 */
using System.IO;
using Neptune.Common;
using Xunit;

namespace Neptune.Tests
{
    public class IniManagerTests
    {
        [Fact]
        public void WritesReadsAndDeletesKeys()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var file = Path.Combine(folder, "conf", "app.ini");
            try
            {
                // Neither the folder nor its conf subfolder exists yet, so this first write must
                // create them.
                IniManager.IniWriteValue(file, "Server", "Host", "127.0.0.1");
                IniManager.IniWriteValue(file, "Server", "Port", "8000");

                Assert.Equal("127.0.0.1", IniManager.IniReadValue(file, "Server", "Host", ""));
                // A lower-case section and key still find Server/Port, so lookups ignore case.
                Assert.Equal("8000", IniManager.IniReadValue(file, "server", "port", ""));
                Assert.Equal("none", IniManager.IniReadValue(file, "Server", "Proxy", "none"));

                IniManager.IniWriteValue(file, "Server", "Port", "9000");
                IniManager.DeleteKey(file, "Server", "Host");

                Assert.Equal("9000", IniManager.IniReadValue(file, "Server", "Port", ""));
                Assert.Equal("none", IniManager.IniReadValue(file, "Server", "Host", "none"));
                var text = File.ReadAllText(file);
                Assert.Contains("Port=9000", text);
                // Checking the raw text proves the deleted key's line is gone, not just blanked.
                Assert.DoesNotContain("Host", text);
            }
            finally
            {
                // Deleting the random folder in finally cleans up even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
