/*
 * Checks that ManifestInfo.Parse reads Version and maps named entries of the config object to
 * typed settings.
 */
using System;
using Neptune.Update.Common;
using Xunit;

namespace Neptune.Tests
{
    public class ManifestInfoTests
    {
        public class Endpoint
        {
            public string Url { get; set; }
        }

        [Fact]
        public void DefaultSettingComesFromConfigOrFailsClearly()
        {
            var manifest = ManifestInfo.Parse("{\"Name\":\"Scanner\",\"Version\":\"1.2\",\"config\":{\"Endpoint\":{\"Url\":\"http://127.0.0.1:9\"}}}");

            Assert.Equal("1.2", manifest.Version);
            // "endpoint" finds the "Endpoint" entry, so setting names match regardless of case.
            Assert.Equal("http://127.0.0.1:9", manifest.GetDefaultSetting<Endpoint>("endpoint").Url);
            var ex = Assert.Throws<Exception>(() => manifest.GetDefaultSetting<Endpoint>("Proxy"));
            // A missing setting throws a plain Exception that names both the setting and the
            // manifest's Name.
            Assert.Equal("unable to load default setting 'Proxy' from manifest 'Scanner'", ex.Message);
        }
    }
}
