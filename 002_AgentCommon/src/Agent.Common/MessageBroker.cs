/*
 * Gathers message name constants, the shared logger and JSON helpers built on Json.NET. LogMessage
 * writes an agent message to the log. For SetParameters and OpenImage messages it first
 * deserializes the payload, overwrites the name, birth date and gender fields, and re-serializes
 * it; any other message is logged as the data argument passed in.
 */
using Agent.Common.Models;
using BitFactory.Logging;
using Newtonsoft.Json;
using System;

namespace Agent.Common
{
    public static class MessageBroker
    {
        public const string ListDevices = "ListDevices";
        public const string ImageShared = "ImageShared";
        public const string OpenImage = "OpenImage";
        public const string ImageOpened = "ImageOpened";
        public const string Initialized = "Initialized";
        public const string Armed = "Armed";
        public const string Triggered = "Triggered";
        public const string ImageReady = "ImageReady";

        /// <summary>
        /// Static and settable with no default. The logging methods here, including Deserialize on
        /// failure, dereference it, so it has to be assigned before they run.
        /// </summary>
        public static CompositeLogger Logger { get; set; }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Returns default(T), such as null for classes, when the JSON can't be read, logging only
        /// the exception message at info level.
        /// </summary>
        public static T Deserialize<T>(string input)
        {
            T inputObject = default(T);

            try
            {
                inputObject = JsonConvert.DeserializeObject<T>(input);
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Could not deserialize input. Error: {ex.Message}");
            }

            return inputObject;
        }

        public static void LogMessage(string behaviorName, AgentMessage message, string data)
        {
            if (message.Message == "SetParameters")
            {
                var parameters = Deserialize<AcquisitionParameters>(message.Data);
                // If deserialization failed, parameters is null, these assignments are skipped,
                // and the logged Data becomes the JSON text "null".
                parameters?.FirstName = "REDACTED";
                parameters?.LastName = "REDACTED";
                parameters?.DateOfBirth = 0;
                parameters?.Gender = "REDACTED";

                string msg = Serialize(new AgentMessage { Message = message.Message, Data = Serialize(parameters) });
                Logger.LogInfo($"{behaviorName} Messaged: {msg}");
            }
            else if (message.Message == "OpenImage")
            {
                var msg = Deserialize<OpenImage>(message.Data);
                msg?.FirstName = "REDACTED";
                msg?.LastName = "REDACTED";
                msg?.DateOfBirth = 0;
                msg?.Gender = "REDACTED";

                string m = Serialize(new AgentMessage { Message = message.Message, Data = Serialize(msg) });
                Logger.LogInfo($"{behaviorName} Messaged: {m}");
            }
            else
            {
                Logger.LogInfo($"{behaviorName} Messaged: {data}");
            }
        }
    }
}
