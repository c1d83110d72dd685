using System;

namespace Agent.Common
{
    public interface ICameraButton
    {
        event EventHandler ButtonOne;
        event EventHandler ButtonTwo;

        /// <summary>Initializes the captureDevice.</summary>
        /// <param name="captureDevice">The capture device.</param>
        void Initialize(string captureDevice);

        /// <summary>Closes this instance.</summary>
        void Close();
    }
}
