using System;
using System.IO;
using System.Net;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// The /Cache endpoint: "CacheImage" (Data: ImagePath and URL) downloads an image into the cache folder
    /// under the file name of its ImagePath, where sharing finds it, and answers "ImageCached".
    /// A temporary cache is emptied when the agent quits.
    /// </summary>
    public class CacheBehavior : LoggedBehavior
    {
        static CacheBehavior()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (IsTemporaryCache && Directory.Exists(CachePath))
                {
                    Directory.Delete(CachePath, true);
                }
            };
        }

        public static string CachePath { get; set; }
        public static bool IsTemporaryCache { get; set; }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "CacheImage":
                    CacheImage(MessageBroker.Deserialize<ShareImage>(agentMessage.Data));
                    break;
            }
        }

        private void CacheImage(ShareImage image)
        {
            Directory.CreateDirectory(CachePath);
            var fileName = Path.GetFileName(image.ImagePath);
            var cachedPath = Path.Combine(CachePath, fileName);
            if (!File.Exists(cachedPath))
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(image.URL, cachedPath + ".part");
                }

                File.Move(cachedPath + ".part", cachedPath, true);
            }

            SendAgentMessage("ImageCached", fileName);
        }
    }
}
