/*
 * Listens on a serial port for 4-byte button packets and turns each press and release into one of
 * two events, chosen by how long the button was held. Initialize starts a background loop that
 * polls the port every 10 ms and reports through a Progress<bool>, so handlers run on the
 * synchronization context that was current when Initialize was called. Close signals cancellation;
 * the loop then exits, the finally block closes the port, and the continuation disposes the token
 * source and logs any fault.
 */
using System;
using Agent.Common;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Acquisition_Agent.CameraButtons
{
    public class GalneZo : ICameraButton
    {
        /// <summary>
        /// Hold time in milliseconds that separates the two buttons: a release less than 100 ms
        /// after the press raises ButtonOne, otherwise ButtonTwo.
        /// </summary>
        private const int ButtonTwoThreshold = 100;

        private CancellationTokenSource _cts;

        public event EventHandler ButtonOne;

        public event EventHandler ButtonTwo;

        public void Initialize(string captureDevice)
        {
            _cts = new CancellationTokenSource();
            // Created before Task.Run so it captures the caller's synchronization context rather
            // than the worker thread's.
            IProgress<bool> buttonProgress = new Progress<bool>(isButtonOne =>
            {
                if (isButtonOne)
                {
                    ButtonOne?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ButtonTwo?.Invoke(this, EventArgs.Empty);
                }
            });
            Task.Run(() =>
            {
                var portName = AgentSettings.GalneZoPort;
                if (string.IsNullOrEmpty(portName))
                {
                    // An empty setting means auto-detect: the first port whose name contains the
                    // usbmodem device path is used.
                    portName = SerialPort.GetPortNames().FirstOrDefault(s => s.Contains("/dev/tty.usbmodem"));
                }
                var port = new SerialPort(portName);
                try
                {
                    var lastButtonDown = DateTime.MinValue;
                    port.Open();
                    while (!_cts.IsCancellationRequested)
                    {
                        Thread.Sleep(10);
                        // Waits for a whole 4-byte packet; only its last byte is examined, where 1
                        // marks a press and 0 a release, and other values are ignored.
                        if (port.BytesToRead >= 4)
                        {
                            var buffer = new byte[4];
                            port.Read(buffer, 0, 4);
                            if (buffer[3] == 1)
                            {
                                lastButtonDown = DateTime.Now;
                            }
                            else if (buffer[3] == 0)
                            {
                                var now = DateTime.Now;
                                // For example, a press at 10.000 s and a release at 10.060 s gives
                                // 60 ms, under 100, so ButtonOne; a 250 ms hold gives ButtonTwo,
                                // as does a release with no prior press, because lastButtonDown is
                                // still DateTime.MinValue.
                                var isButtonOne = (now - lastButtonDown) < TimeSpan.FromMilliseconds(ButtonTwoThreshold);
                                buttonProgress.Report(isButtonOne);
                            }
                        }
                    }
                    // Ends the task as cancelled rather than completed, so the continuation does
                    // not treat a normal Close as a fault.
                    _cts.Token.ThrowIfCancellationRequested();
                }
                finally
                {
                    port.Close();
                }
            }, _cts.Token).ContinueWith(task =>
            {
                // Runs however the task ended; afterwards Close does nothing, because _cts is
                // null.
                _cts.Dispose();
                _cts = null;

                if (task.IsFaulted)
                {
                    MainClass.Logger.LogError("Serial task faulted.");
                    MainClass.Logger.LogError(task.Exception);
                }
            });
        }

        public void Close()
        {
            _cts?.Cancel();
        }
    }
}
