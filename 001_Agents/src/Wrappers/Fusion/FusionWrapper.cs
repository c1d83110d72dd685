/*
 * Drives a native X-ray sensor library through P/Invoke and keeps the latest status, device id,
 * image size and pixel bytes for callers to read. Every native call is sent to the app's main
 * thread with InvokeOnMainThread, which waits for the call to finish, so each method can return
 * LastReturn straight afterwards. The native library reports X-ray, image-ready and hardware-error
 * events through one static callback, which sets static flags. Enumerate must run before the
 * device calls, because it is the only place that sets the device id they use. Arm clears the
 * flags and image, and GetImage copies out the finished frame once ImageReady is set.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;

namespace Acquisition_Agent.Wrappers.Fusion
{
    public class FusionWrapper
    {
        #region DllImports

        /// <summary>
        /// Every native entry point returns a status code, and FIAPI_OK (0) means success.
        /// </summary>
        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_Initialize")]
        private static extern uint fuseMac_Initialize(SdkCallbackFn fnPtrCallback);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_Terminate")]
        private static extern uint fuseMac_Terminate();

        /// <summary>
        /// The caller allocates devList, maxDevListCount tells the library how many entries it may
        /// fill, and count receives the number of devices found.
        /// </summary>
        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_Enumerate")]
        private static extern uint fuseMac_Enumerate(
            [Out] CAMERA_INFO_TS[] devList,
            uint maxDevListCount,
            ref int count);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_SetCorrectionPath")]
        private static extern uint fuseMac_SetCorrectionPath(byte devId, string path);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_Arm")]
        private static extern uint fuseMac_Arm(byte devId, uint integrationTime, uint binningMode);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_Disarm")]
        private static extern uint fuseMac_Disarm(byte devId);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_GetImageWidth")]
        private static extern uint fuseMac_GetImageWidth(byte devId, ref uint width);

        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_GetImageHeight")]
        private static extern uint fuseMac_GetImageHeight(byte devId, ref uint height);

        /// <summary>
        /// The library writes pixels into a caller-owned unmanaged buffer, which must hold at least
        /// width times height bytes.
        /// </summary>
        [DllImport("libFusionMacWrapper", EntryPoint = "fuseMac_GetImage")]
        private static extern uint fuseMac_GetImage(
            byte devId,
            IntPtr imgBuf,
            uint width,
            uint height);

        #endregion

        #region Constants

        /// <summary>
        /// The FIWM values are the event codes the library passes to the callback as eventCode;
        /// Callback reacts only to X-ray detected, image ready and hardware error.
        /// </summary>
        private const uint FIAPI_OK = 0;
        private const uint FIWM_DEV_PLUGIN = 100;
        private const uint FIWM_DEV_UNPLUG = 101;
        private const uint FIWM_XRAY_READY = 110;
        private const uint FIWM_XRAY_DISARMED = 111;
        private const uint FIWM_XRAY_DETECTED = 112;
        private const uint FIWM_IMAGE_READY = 113;
        private const uint FIWM_IMAGE_XFER = 114;
        private const uint FIWM_HW_ERROR = 120;
        private const uint FIWM_DEV_SUSPEND = 125;
        private const uint FIWM_DEV_OVERCURRENT = 130;
        private const uint FIWM_ENUMERATION_COMPLETE = 150;
        private const uint FIWM_STATUS_START = 160;
        private const uint FIWM_STATUS_STEP = 161;
        private const uint FIWM_NON_USB_20 = 170;

        // Binning API constants
        private const uint API_BIN_1X1 = 0;
        /// <summary>
        /// Arm sends 2x2 when binned capture is enabled in settings, and 1x1 otherwise.
        /// </summary>
        private const uint API_BIN_2X2 = 1;

        // Define the object to ensure only one thread at a time sends commands to the camera
        private static readonly object _locker = new object();

        #endregion

        #region Fields

        /// <summary>
        /// It is static, so once one instance has initialized the library, Initialize on any
        /// instance skips the native call.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// It holds the delegate given to the native library so the garbage collector cannot free
        /// it while native code may still call back through its pointer.
        /// </summary>
        private static SdkCallbackFn _callback;
        /// <summary>
        /// It stays 0 until Enumerate finds a device, and it keeps its old value if a later
        /// enumeration finds none.
        /// </summary>
        private byte _devId;
        private uint _lastReturn;
        private int _deviceCount;
        /// <summary>
        /// These three flags are static because the static Callback sets them, so all instances
        /// share them.
        /// </summary>
        private static bool _xrayDetected;
        private static bool _imageReady;
        private static bool _hardwareError;
        private uint _width;
        private uint _height;
        private byte[] _image;

        #endregion

        #region Delegates

        // CallBack Function Definitions
        private delegate uint SdkCallbackFn(uint eventCode, uint param);

        #endregion

        #region Interop Structs

        // Define structures using C-style
        [StructLayout(LayoutKind.Sequential)]
        private struct CAMERA_INFO_TS
        {
            /// <summary>
            /// Sequential layout with two 256-character inline strings lets the native array be
            /// copied entry by entry into this struct.
            /// </summary>
            public byte devId;
            public byte port;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string sn;
        };

        #endregion

        #region Properties

        /// <summary>
        /// Each property takes the lock for a single read or write only, so a series of property
        /// accesses is not atomic as a whole.
        /// </summary>
        public uint LastReturn
        {
            get
            {
                lock (_locker)
                {
                    return _lastReturn;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _lastReturn = value;
                }
            }
        }

        public int DeviceCount
        {
            get
            {
                lock (_locker)
                {
                    return _deviceCount;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _deviceCount = value;
                }
            }
        }

        public static bool XrayDetected
        {
            get
            {
                lock (_locker)
                {
                    return _xrayDetected;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _xrayDetected = value;
                }
            }
        }

        public static bool ImageReady
        {
            get
            {
                lock (_locker)
                {
                    return _imageReady;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _imageReady = value;
                }
            }
        }

        public static bool HardwareError
        {
            get
            {
                lock (_locker)
                {
                    return _hardwareError;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _hardwareError = value;
                }
            }
        }

        public uint Width
        {
            get
            {
                lock (_locker)
                {
                    return _width;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _width = value;
                }
            }
        }

        public uint Height
        {
            get
            {
                lock (_locker)
                {
                    return _height;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _height = value;
                }
            }
        }

        public byte[] Image
        {
            get
            {
                lock (_locker)
                {
                    return _image;
                }
            }
            private set
            {
                lock (_locker)
                {
                    _image = value;
                }
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// It turns a nonzero status into an exception that carries the function name and the code,
        /// and it returns silently on 0.
        /// </summary>
        public static void CheckFuseReturn(string function, uint returnCode)
        {
            if (returnCode != FIAPI_OK)
            {
                throw new Exception($"An error occurred in {function}. Return code: {returnCode}");
            }
        }

        /// <summary>
        /// HardwareError is cleared even when the library is already initialized, so each call
        /// starts from a clean error state.
        /// </summary>
        public uint Initialize()
        {
            HardwareError = false;

            if (_initialized)
            {
                return FIAPI_OK;
            }

            // The delegate is stored in the static field before its pointer goes to native code,
            // which keeps it alive for later callbacks.
            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                _callback = Callback;
                LastReturn = fuseMac_Initialize(_callback);
            });

            // Only a successful native initialize marks the library as ready, so a failed attempt
            // is retried on the next call.
            if (LastReturn == FIAPI_OK)
            {
                _initialized = true;
            }

            return LastReturn;
        }

        public uint Enumerate()
        {
            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                int count = 0;
                // The array has 256 entries and its length is passed as the maximum, so the
                // library can report no more than 256 devices.
                CAMERA_INFO_TS[] devList = new CAMERA_INFO_TS[256];
                LastReturn = fuseMac_Enumerate(devList, (uint)devList.Length, ref count);
                DeviceCount = count;

                // When several devices are found, only the first one's id is used by later calls.
                if (count > 0)
                {
                    _devId = devList[0].devId;
                }
            });

            return LastReturn;
        }

        public uint SetCorrectionPath()
        {
            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                // The correction file path comes from settings and is applied to the current
                // device id.
                LastReturn = fuseMac_SetCorrectionPath(_devId, AgentSettings.DexisCorrectionFilePath);
            });

            return LastReturn;
        }

        public uint Arm()
        {
            // The flags and image from the previous capture are cleared before arming, so events
            // left over from that capture are not taken as the new one.
            XrayDetected = false;
            ImageReady = false;
            Width = 0;
            Height = 0;
            Image = null;

            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                // The integration time and binning mode are read from settings at the moment of
                // arming.
                LastReturn = fuseMac_Arm(
                _devId,
                AgentSettings.DexisIntegrationTime,
                AgentSettings.DexisUseBinnedCapture ? API_BIN_2X2 : API_BIN_1X1);
            });

            return LastReturn;
        }

        public uint Disarm()
        {
            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                LastReturn = fuseMac_Disarm(_devId);
            });

            return LastReturn;
        }

        public uint GetImage()
        {
            AppDelegate.MainDelegate.InvokeOnMainThread(delegate ()
            {
                // The old frame is cleared first, so if the native call fails, Width, Height and
                // Image stay at 0 and null.
                Width = 0;
                Height = 0;
                Image = null;

                uint width = 0, height = 0;
                // The status codes of the width and height queries are not checked; only the
                // status from fuseMac_GetImage goes into LastReturn.
                fuseMac_GetImageWidth(_devId, ref width);
                fuseMac_GetImageHeight(_devId, ref height);
                // The buffer holds one byte per pixel; for example, 1000 by 1500 gives 1,500,000
                // bytes.
                int imageSize = (int)(width * height);

                IntPtr imageBuffer = Marshal.AllocHGlobal(imageSize);
                LastReturn = fuseMac_GetImage(_devId, imageBuffer, width, height);

                // On failure the unmanaged buffer is freed here, because the return skips the free
                // call below.
                if (LastReturn != FIAPI_OK)
                {
                    Marshal.FreeHGlobal(imageBuffer);
                    return;
                }

                Width = width;
                Height = height;
                byte[] image = new byte[imageSize];
                // The pixels are copied into a managed array before the buffer is freed, so Image
                // stays valid afterwards.
                Marshal.Copy(imageBuffer, image, 0, image.Length);
                Marshal.FreeHGlobal(imageBuffer);

                // Image is set last, after Width and Height, once the copy is complete.
                Image = image;
            });

            return LastReturn;
        }

        /// <summary>
        /// The library calls this on its own terms, and it only raises flags that callers poll;
        /// param is ignored.
        /// </summary>
        private static uint Callback(uint eventCode, uint param)
        {
            switch (eventCode)
            {
                case FIWM_XRAY_DETECTED:
                    XrayDetected = true;
                    break;
                case FIWM_IMAGE_READY:
                    ImageReady = true;
                    break;
                case FIWM_HW_ERROR:
                    HardwareError = true;
                    break;
            }

            // Every event, handled or not, is acknowledged with FIAPI_OK.
            return FIAPI_OK;
        }

        #endregion
    }
}
