/*
 * Serves as a base for WebSocket endpoints. It logs open, close and error events, turns incoming
 * text frames into AgentMessage objects for subclasses, and sends replies only while the socket is
 * open. Incoming frames pass through OnMessage(MessageEventArgs), which deserializes and logs
 * them, then hands them to the abstract OnMessage(AgentMessage). Every outgoing text or binary
 * send checks ConnectionState and logs the send, and any exception it throws is logged rather than
 * rethrown. Error reports a failure to the logger and, when the socket is open, to the browser as
 * an AgentErrorMessage. SendInBlocks announces a block count and then streams a file as binary
 * frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agent.Common.Models;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Agent.Common.Behaviors
{
    public abstract class LoggedBehavior : WebSocketBehavior
    {
        /// <summary>
        /// Size of each binary frame in SendInBlocks: 50 MiB, or 52,428,800 bytes. A 120 MiB file
        /// is announced as Ceiling(120/50) = 3 blocks: two full blocks and a final 20 MiB block.
        /// </summary>
        private const int TransferBlockSize = 50 * 1024 * 1024;

        public string BehaviorName { get; set; }

        protected WebSocketState ConnectionState => State;

        protected override void OnOpen()
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Opened.");
            HandleMessagesReceivedWhileOpening();
        }

        // websocket-sharp passes the messages that arrive while a session opens to Delegate.BeginInvoke, which .NET
        // does not support (the session would be dropped): they are handled here, before the session finishes opening.
        private void HandleMessagesReceivedWhileOpening()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Reads websocket-sharp's private lock object and pending-message queue by field name.
            // If either field is missing, GetField returns null and the GetValue call throws.
            var locker = typeof(WebSocket).GetField("_forMessageEventQueue", flags).GetValue(Context.WebSocket);
            var queue = (Queue<MessageEventArgs>)typeof(WebSocket).GetField("_messageEventQueue", flags).GetValue(Context.WebSocket);
            while (true)
            {
                MessageEventArgs e;
                // The lock is held only to check and dequeue, so OnMessage runs outside it and the
                // library can keep adding to the queue meanwhile.
                lock (locker)
                {
                    if (queue.Count == 0)
                    {
                        return;
                    }

                    e = queue.Dequeue();
                }

                // A failing message is reported through Error, and draining continues with the
                // next queued message.
                try
                {
                    OnMessage(e);
                }
                catch (Exception ex)
                {
                    Error("An error has occurred during an OnMessage event.", ex);
                }
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Closed.");
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            // An interrupted send is only logged, because Error would try another send over the
            // same connection while it still reports Open.
            if (e.Message == "Sending the data has been interrupted.")
            {
                MessageBroker.Logger.LogInfo(BehaviorName + " Errored while sending an error. Message: " + e.Message);
                return;
            }

            Error(e.Message, e.Exception);
        }

        /// <summary>
        /// Logs the message, the exception and one level of inner exception. When the socket is
        /// open it sends an AgentErrorMessage whose ErrorDetail is the exception message, or empty
        /// when there is no exception.
        /// </summary>
        protected void Error(string message, Exception exception)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Errored. Message: " + message);
            if (exception != null)
            {
                MessageBroker.Logger.LogError(string.Format("Exception: {0}", exception));
            }

            if (exception?.InnerException != null)
            {
                MessageBroker.Logger.LogError(string.Format("Inner Exception: {0}", exception.InnerException));
            }

            if (ConnectionState == WebSocketSharp.WebSocketState.Open)
            {
                var errorMessage = new AgentErrorMessage
                {
                    Message = "Errored",
                    ErrorMessage = message,
                    ErrorDetail = exception?.Message ?? string.Empty
                };

                var data = MessageBroker.Serialize(errorMessage);
                Send(data);
            }
            else
            {
                MessageBroker.Logger.LogWarning("Error message was not sent to browser because WebSocket was closed.");
            }
        }

        protected void Error(string message)
        {
            Error(message, null);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // A frame that deserializes to null is dropped without being logged or forwarded.
            var agentMessage = MessageBroker.Deserialize<AgentMessage>(e.Data);
            if (agentMessage == null) return;
            MessageBroker.LogMessage(this.BehaviorName, agentMessage, e.Data);

            OnMessage(agentMessage);
        }

        protected abstract void OnMessage(AgentMessage agentMessage);

        protected void SendAgentMessage(string message)
        {
            var data = MessageBroker.Serialize(new AgentMessage
            {
                Message = message
            });

            if (ConnectionState == WebSocketSharp.WebSocketState.Open)
                Send(data);
            else
                MessageBroker.Logger.LogWarning("Agent message was not sent to browser because WebSocket was closed. Message: " + data);
        }

        /// <summary>
        /// The data is serialized on its own first and then again as part of the envelope, so Data
        /// arrives as a serialized string nested inside the message.
        /// </summary>
        protected void SendAgentMessage(string message, object data)
        {
            var stringData = MessageBroker.Serialize(new AgentMessage
            {
                Message = message,
                Data = MessageBroker.Serialize(data)
            });

            if (ConnectionState == WebSocketSharp.WebSocketState.Open)
                Send(stringData);
            else
                MessageBroker.Logger.LogWarning("Agent message was not sent to browser because WebSocket was closed. Message: " + stringData);
        }

        /// <summary>
        /// Unlike the object overload, the string is placed into Data unchanged.
        /// </summary>
        protected void SendAgentMessage(string message, string data)
        {
            var stringData = MessageBroker.Serialize(new AgentMessage
            {
                Message = message,
                Data = data
            });

            if (ConnectionState == WebSocketSharp.WebSocketState.Open)
                Send(stringData);
            else
                MessageBroker.Logger.LogWarning("Agent message was not sent to browser because WebSocket was closed. Message: " + stringData);
        }

        /// <summary>
        /// Hides the base text Send. It logs the full payload before the state check, and any
        /// exception from the library is logged rather than thrown to the caller.
        /// </summary>
        private void Send(string data)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Sending: " + data);

            if (ConnectionState != WebSocketSharp.WebSocketState.Open)
            {
                MessageBroker.Logger.LogWarning("The message was not sent to the browser because the WebSocket is not in the open state.");
                return;
            }

            try
            {
                base.Send(data);
            }
            catch (Exception e)
            {
                MessageBroker.Logger.LogError("Error sending in " + BehaviorName);
                MessageBroker.Logger.LogError(e);
            }
        }

        /// <summary>
        /// Binary counterpart of Send(string). Only the byte count is logged, not the content.
        /// </summary>
        protected void Send(byte[] data)
        {
            MessageBroker.Logger.LogInfo(string.Format("{0} Sending: {1} bytes.", BehaviorName, data.Length));

            if (ConnectionState != WebSocketSharp.WebSocketState.Open)
            {
                MessageBroker.Logger.LogWarning("The message was not sent to the browser because the WebSocket is not in the open state.");
                return;
            }

            try
            {
                base.Send(data);
            }
            catch (Exception e)
            {
                MessageBroker.Logger.LogError("Error sending in " + BehaviorName);
                MessageBroker.Logger.LogError(e);
            }
        }

        /// <summary>
        /// oversizeLimit is in MiB. With 100, any file over 104,857,600 bytes is reported through
        /// Error, and no block count is announced.
        /// </summary>
        protected void SendInBlocks(string file, int oversizeLimit)
        {
            using (var fileStream = File.OpenRead(file))
            {
                if (fileStream.Length > oversizeLimit * 1024 * 1024)
                {
                    Error("Retrieved image was too large.", null);
                    return;
                }

                int blocksToSend = (int)Math.Ceiling(fileStream.Length / (double)TransferBlockSize);
                // The count goes out first as a "BlockTransfer" message so the receiver knows how
                // many binary frames follow. An empty file announces 0 and sends no frames.
                SendAgentMessage("BlockTransfer", blocksToSend);
                int numBytesRead;
                // One buffer is reused for every full block, so each full read overwrites the
                // previous block's bytes.
                var block = new byte[TransferBlockSize];
                do
                {
                    numBytesRead = fileStream.Read(block, 0, block.Length);
                    if (numBytesRead == block.Length)
                    {
                        if (ConnectionState == WebSocketSharp.WebSocketState.Open)
                        {
                            Send(block);
                        }
                        else
                        {
                            // The receiver gets fewer blocks than announced, and no error message
                            // is sent to it.
                            MessageBroker.Logger.LogError("Block transfer was interrupted because WebSocket was closed.");
                            return;
                        }
                    }
                    else if (numBytesRead > 0)
                    {
                        // A short final read is copied into an exact-size array, so stale bytes
                        // left from the previous block are not sent.
                        var lastBlock = new byte[numBytesRead];
                        Array.Copy(block, lastBlock, lastBlock.Length);
                        if (ConnectionState == WebSocketSharp.WebSocketState.Open)
                        {
                            Send(lastBlock);
                        }
                        else
                        {
                            MessageBroker.Logger.LogError("Block transfer was interrupted because WebSocket was closed.");
                            return;
                        }
                    }
                } while (numBytesRead == block.Length);
            }
        }
    }
}
