/*
 * Launches the built agent dll under dotnet with HOME set to a fresh temporary folder, optionally
 * writing a settings file there first, and blocks until a WebSocket probe to its fixed loopback
 * port succeeds. Standard output and standard error are gathered into one locked buffer that
 * WaitForOutput polls and exception messages quote. Tests then type console lines with Type and
 * open AgentConnection objects through ConnectAsync. An AgentConnection sends JSON commands shaped
 * as Message and Data, or raw binary frames, and reassembles fragmented incoming frames. Quit
 * types the quit command and returns the exit code, and Dispose quits a running agent and deletes
 * the temporary home. Because the port is fixed, only one agent can listen at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AcquisitionAgent.Tests
{
    // Starts the built agent the way its users do (its AppDelegate through the macOS stand-in), with HOME
    // in a temporary folder, and talks to it over wss://127.0.0.1:8844.
    public sealed class AgentProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Stdout and stderr lines land here together in arrival order; each append and read takes
        /// the lock because the process's output events arrive on other threads.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public AgentProcess(string ini = null, System.Collections.Generic.IDictionary<string, string> environment = null)
        {
            // Each instance gets its own home folder, so settings and logs do not carry over
            // between tests; Dispose deletes it.
            Home = Directory.CreateTempSubdirectory("agent-home").FullName;
            Directory.CreateDirectory(AppDataPath);
            // The settings file is written before launch so the agent finds it at startup; with a
            // null ini the agent starts without one.
            if (ini != null)
            {
                File.WriteAllText(IniPath, ini);
            }

            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the folder holding the solution file, the
            // repository root.
            while (!File.Exists(Path.Combine(root, "GalneZo.sln")))
            {
                root = Path.GetDirectoryName(root);
            }

            // Several builds can sit under bin, for example other configurations or target
            // frameworks; the most recently written dll is the one run.
            var agent = Directory.GetFiles(Path.Combine(root, "001_Agents", "src", "bin"), "Acquisition Agent.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var startInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { agent },
                WorkingDirectory = Path.GetDirectoryName(agent),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // HOME is set before the caller's variables, so a HOME entry in environment would
            // replace the temporary folder.
            startInfo.Environment["HOME"] = Home;
            foreach (var variable in environment ?? new System.Collections.Generic.Dictionary<string, string>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            // Reading starts only after both handlers are attached; with redirected pipes left
            // unread, a full pipe could block the agent's writes.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Polls every 200 ms for up to 60 seconds; an exited process fails at once instead of
            // waiting out the deadline, and the exception carries all output so far.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!IsListening())
            {
                if (_process.HasExited || DateTime.UtcNow > deadline)
                {
                    throw new Exception("The agent did not start:\n" + Output);
                }

                Thread.Sleep(200);
            }
        }

        public string Home { get; }
        public string AppDataPath => Path.Combine(Home, "Library", "AcquisitionAgent");
        public string IniPath => Path.Combine(AppDataPath, "Acquisition Agent.ini");

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// Searches all output since launch, not only what follows a given point, so text printed
        /// by an earlier step also satisfies it; polls every 100 ms.
        /// </summary>
        public void WaitForOutput(string text, int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!Output.Contains(text))
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("The agent did not print \"" + text + "\":\n" + Output);
                }

                Thread.Sleep(100);
            }
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushing makes the line reach the agent's console at once rather than staying in the
            // writer's buffer.
            _process.StandardInput.Flush();
        }

        public async Task<AgentConnection> ConnectAsync(string path)
        {
            var socket = new ClientWebSocket();
            // Accepts whatever certificate the agent presents, so the TLS handshake succeeds
            // against the agent's own certificate.
            socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // path selects the endpoint, for example "/Agent"; the caller owns and disposes the
            // returned connection.
            await socket.ConnectAsync(new Uri("wss://127.0.0.1:8844" + path), CancellationToken.None);
            return new AgentConnection(socket);
        }

        public int Quit()
        {
            // Types the quit command, waits up to 20 seconds, then kills the whole process tree.
            Type("quit");
            if (!_process.WaitForExit(20000))
            {
                _process.Kill(true);
            }

            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Only a running agent is quit, so a test that already called Quit does not type into
            // an exited process.
            if (!_process.HasExited)
            {
                Quit();
            }

            _process.Dispose();
            // Deleting the temporary home also removes the settings file and the logs the agent
            // wrote there.
            Directory.Delete(Home, true);
        }

        /// <summary>
        /// Probes the port by opening and closing a connection to /Utility.
        /// </summary>
        private static bool IsListening()
        {
            try
            {
                using (var socket = new ClientWebSocket())
                {
                    socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    socket.ConnectAsync(new Uri("wss://127.0.0.1:8844/Utility"), CancellationToken.None).Wait();
                    socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
                    return true;
                }
            }
            catch (AggregateException)
            {
                // Wait wraps a refused or failed connection in AggregateException, which here
                // means the agent is not listening yet.
                return false;
            }
        }
    }

    public sealed class AgentConnection : IDisposable
    {
        private readonly ClientWebSocket _socket;

        public AgentConnection(ClientWebSocket socket)
        {
            _socket = socket;
        }

        public Task SendAsync(string message, string data = null)
        {
            // Serializes with the property names as written, so a null data is sent as
            // "Data":null; because Data is a string, structured parameters travel as JSON text
            // inside the JSON.
            var json = JsonSerializer.Serialize(new { Message = message, Data = data });
            return _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public Task SendAsync(byte[] data)
        {
            // Raw bytes go as one binary frame; the agent takes such a frame as the payload for a
            // later command, as CompressImage does in the tests.
            return _socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        // The next frame: its text (a JSON message) or its bytes.
        public async Task<(string Text, byte[] Bytes)> ReceiveAsync(int timeoutSeconds = 30)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            using (var frame = new MemoryStream())
            {
                // A message larger than the 64 KiB buffer arrives in pieces, and the loop appends
                // each piece until EndOfMessage; the timeout covers the whole frame and cancels
                // the receive with an exception when it runs out.
                var buffer = new byte[65536];
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, timeout.Token);
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // A close frame also takes the bytes branch, as an empty array.
                return result.MessageType == WebSocketMessageType.Text ? (Encoding.UTF8.GetString(frame.ToArray()), null) : (null, frame.ToArray());
            }
        }

        // The message names and binary frame sizes that arrive until the one named last.
        public async Task<(string[] Names, JsonElement[] Messages, byte[][] Frames)> ReceiveUntilAsync(string last, int timeoutSeconds = 30)
        {
            var names = new System.Collections.Generic.List<string>();
            var messages = new System.Collections.Generic.List<JsonElement>();
            var frames = new System.Collections.Generic.List<byte[]>();
            // The timeout applies to each frame, not to the whole sequence, so a long stream can
            // take longer than timeoutSeconds in total.
            while (names.Count == 0 || names[names.Count - 1] != last)
            {
                var frame = await ReceiveAsync(timeoutSeconds);
                if (frame.Bytes != null)
                {
                    // Binary frames are recorded in names but not in messages, so the arrays have
                    // different indices: for Initialized, Armed, Triggered, ImageReady, binary,
                    // binary, AcquisitionComplete, ImageReady is messages[3] and the first image
                    // is frames[0].
                    names.Add("binary");
                    frames.Add(frame.Bytes);
                    continue;
                }

                var message = JsonDocument.Parse(frame.Text).RootElement;
                names.Add(message.GetProperty("Message").GetString());
                messages.Add(message);
                // An Errored reply ends the wait with an exception unless Errored is the name the
                // caller waits for.
                if (names[names.Count - 1] == "Errored" && last != "Errored")
                {
                    throw new Exception("The agent answered an error: " + frame.Text);
                }
            }

            return (names.ToArray(), messages.ToArray(), frames.ToArray());
        }

        public async Task<JsonElement> ReceiveMessageAsync(int timeoutSeconds = 30)
        {
            var frame = await ReceiveAsync(timeoutSeconds);
            // A binary frame has no text, so it fails here instead of being parsed.
            return JsonDocument.Parse(frame.Text ?? throw new Exception("A binary frame came instead of a message.")).RootElement;
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
