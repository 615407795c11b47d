// Stand-in for NAppUpdate.Framework's web source (the package is not served by NuGet): downloads the feed and the files it names.
using System;
using System.Net;

namespace NAppUpdate.Framework.Sources
{
    public class SimpleWebSource
    {
        private readonly Uri _feedUri;

        public SimpleWebSource(string feedUrl)
        {
            _feedUri = new Uri(feedUrl);
        }

        public string GetUpdatesFeed()
        {
            using (var client = new WebClient())
                return client.DownloadString(_feedUri);
        }

        /// <summary>Downloads url, relative to the feed's own, into the file target.</summary>
        public void GetData(string url, string target)
        {
            using (var client = new WebClient())
                client.DownloadFile(new Uri(_feedUri, url), target);
        }
    }
}
