/*
 * Gzip-compresses binary data on request. A binary frame is held as the pending buffer, and a
 * later CompressImage message compresses that buffer and sends the result back as a binary frame.
 */
using System;
using System.IO;
using System.IO.Compression;
using Agent.Common.Models;
using BitFactory.Logging;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    public class UtilityBehavior : LoggedBehavior
    {
        private byte[] _rawData;

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                MessageBroker.Logger.LogInfo($"{BehaviorName} Messaged: Binary data received.");
                // Each binary frame replaces the previous buffer, and compressing does not clear
                // it, so a repeated CompressImage compresses the same data again.
                _rawData = e.RawData;
            }
            else
            {
                base.OnMessage(e);
            }
        }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "CompressImage":
                    CompressImage();
                    break;
            }
        }

        private void CompressImage()
        {
            if (_rawData == null)
            {
                throw new Exception("Image data not available for compression!");
            }

            byte[] compressedImage;

            using (var compressedStream = new MemoryStream())
            {
                // The gzip stream is closed before ToArray so that its final block and footer are
                // written into the memory stream.
                using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                {
                    zipStream.Write(_rawData, 0, _rawData.Length);
                }

                compressedImage = compressedStream.ToArray();
            }

            Send(compressedImage);
        }
    }
}
