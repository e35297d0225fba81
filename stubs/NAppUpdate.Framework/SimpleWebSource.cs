// Stands in for the NAppUpdate framework (NAppUpdate.Framework), which no package registry serves:
// the source of the update feed and files, and its HTTP implementation.
using System;
using System.Net;
using System.Text;

namespace NAppUpdate.Framework.Sources
{
    public interface IUpdateSource
    {
        string GetUpdatesFeed();

        /// <summary>
        /// Stores the file at filePath, relative to basePath, in tempFile.
        /// </summary>
        bool GetData(string filePath, string basePath, ref string tempFile);
    }

    /// <summary>
    /// Reads the feed and the files over HTTP. Files are found relative to the feed's BaseUrl, or to
    /// the feed itself if it has none.
    /// </summary>
    public class SimpleWebSource : IUpdateSource
    {
        private readonly string feedUrl;

        public SimpleWebSource(string feedUrl)
        {
            this.feedUrl = feedUrl;
        }

        public string GetUpdatesFeed()
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(feedUrl);
            }
        }

        public bool GetData(string filePath, string basePath, ref string tempFile)
        {
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(new Uri(new Uri(string.IsNullOrEmpty(basePath) ? feedUrl : basePath), filePath), tempFile);
            }
            return true;
        }
    }
}
