/*
 * Declares P/Invoke bindings to the native "libioxrayusb" library, along with the struct layouts
 * and integer constants those calls exchange, and adds three static helpers on top. Each native
 * call returns an int code, and ThrowSensorExceptionForRetCode turns any nonzero code into an
 * exception after reading the library's last error and disarming and closing the given device
 * handle. GetE2VSerial joins serial bytes into one hexadecimal number. CreateSensorMask paints
 * white triangles on a black 8-bit grayscale image at fixed corner positions chosen by sensor
 * type, halving every coordinate for binned images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Wrappers.e2v
{
    /// <summary>
    /// Every member is static or a nested type, so an instance of this class carries no state and
    /// callers use the members through the type name.
    /// </summary>
    public class e2vWrapper
    {
        public enum tRetCode
        {
            eBad = -1
        }

        public enum tErrorCode
        {
            /// <summary>
            /// These members take their values from NativeConstants, so a raw int return code cast
            /// to tErrorCode compares directly against them.
            /// </summary>
            eMore_than_one_device = NativeConstants.XRAY_WARNING_MORE_DEVICE_FOUND,
            eTimeout = NativeConstants.XRAY_ERR_TIMED_OUT
        }

        public enum tOnOff
        {
            eOff = 0
        }

        public enum tON_OFF
        {
            eOFF = 0,
            eON = 1
        }

        public enum tOffset
        {
            eLOW = 0,
            eTriggering_level = 1
        }

        public enum tTriggerMode
        {
            eAuto = 0
        }

        public enum tExposureMode
        {
            eSoft_trigger = 0
        }

        /// <summary>
        /// Return codes are 0 for success and negative for errors. The remaining groups are
        /// register ids, search flags, acquisition modes, test results and device states, and
        /// several groups reuse the same small numbers. The search flags are distinct bits: sensor
        /// flags 1 and 2 sit in the low byte that 255 covers, and device flags 256 and 512 sit
        /// inside 3840 (0xF00, bits 8 to 11).
        /// </summary>
        public class NativeConstants
        {
            public const int XRAY_ERR_NONE = 0;
            public const int XRAY_ERR_INVALID_HANDLE = -1;
            public const int XRAY_ERR_INVALID_PARAM = -2;
            public const int XRAY_WARNING_MORE_DEVICE_FOUND = -3;
            public const int XRAY_ERR_DEVICE_REMOVED = -4;
            public const int XRAY_ERR_DEVICE_USED_BY_ANOTHER_PROCESS = -5;
            public const int XRAY_ERR_DEVICE_USED_BY_SAME_PROCESS = -6;
            public const int XRAY_ERR_ACCESS_DENIED = -7;
            public const int XRAY_ERR_FILE_ACCESS = -8;
            public const int XRAY_ERR_USB_TRANSFER_FAILED = -9;
            public const int XRAY_ERR_USB_EEPROM_NOT_ENABLED = -10;
            public const int XRAY_ERR_USB_DEVICE_NOT_CONNECTED = -11;
            public const int XRAY_ERR_INVALID_FIRMWARE_FILE = -12;
            public const int XRAY_ERR_TIMED_OUT = -13;
            public const int XRAY_ERR_INVALID_MODE = -14;
            public const int XRAY_INITIALIZATION_FAILURE = -15;

            public const int XRAY_AUTO_TEST_1 = 1;

            public const int XRAY_USB_PLUGGED_DEVICE = 0;
            public const int XRAY_USB_UNPLUGGED_DEVICE = 1;

            public const int CHIP_ID = 1;
            public const int LREADOUT = 2;
            public const int TREADOUT = 3;
            public const int FB_FRAME_ROI_0C = 4;
            public const int FB_FRAME_ROI_0L = 5;
            public const int FRAME_CFG = 6;
            public const int GAIN_OFFSET = 7;
            public const int FB_REAL_TINT = 8;
            public const int FB_TWAIT = 9;
            public const int AMC_THRESHOLD = 10;
            public const int XRAY_FLAGS_SENSOR_DEMONIAC_900 = 1;
            public const int XRAY_FLAGS_SENSOR_DEMONIAC_600 = 2;
            public const int XRAY_FLAGS_ALL_SENSORS = 255;
            public const int XRAY_FLAGS_FREE_DEVICES = 256;
            public const int XRAY_FLAGS_USED_DEVICES = 512;
            public const int XRAY_FLAGS_ALL_DEVICES = 3840;
            public const int XRAY_USB_NORMAL = 0;
            public const int XRAY_USB_LIGHT_IMAGE_ONLY = 1;
            public const int XRAY_USB_DARK_IMAGE_ONLY = 2;
            public const int XRAY_USB_TEST_IMAGE = 3;
            /// <summary>
            /// Test results share the values 0 and 1 with the state and mode constants around them,
            /// so read a value only against the group that belongs to the call that returned it.
            /// </summary>
            public const int XRAY_USB_TEST_FAILED = 0;
            public const int XRAY_USB_TEST_SUCCESS = 1;
            public const int XRAY_USB_STDBY = 0;
            public const int XRAY_USB_WAITING = 1;
            public const int XRAY_USB_IMG_ACQ = 2;
            public const int XRAY_USB_CHAIN_OFFST = 3;
            public const int FULL_SPEED = 0;
            public const int HIGH_SPEED = 1;
            public const int EVENT_XRAY_DETECTED = 1;
        }

        /// <summary>
        /// Every entry uses the Cdecl convention and returns an int status that callers can pass to
        /// ThrowSensorExceptionForRetCode. The library is resolved by the runtime on the first
        /// call, not when the class loads.
        /// </summary>
        public class NativeMethods
        {
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_InitLib();

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_TerminateLib();

            /// <summary>
            /// pDeviceList is a raw pointer, so the caller supplies the unmanaged memory and reads
            /// device entries out of it. pDeviceCount is passed by reference so the native side can
            /// both read and write it.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_SearchDevices(IntPtr pDeviceList, ref int pDeviceCount, uint ulFlags);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetDeviceInfo(
                [In] [MarshalAs(UnmanagedType.LPStr)] string pcDeviceName, ref XRay_DEVICE_INFO pDeviceInfo);

            /// <summary>
            /// The handle comes back through hDevice by reference. Starting it at IntPtr.Zero
            /// matters because ThrowSensorExceptionForRetCode treats Zero as no device to disarm or
            /// close.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_OpenDevice(
                [In] [MarshalAs(UnmanagedType.LPStr)] string pcDeviceName, ref IntPtr hDevice);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_CloseDevice(IntPtr hDevice);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetSensorInfo(IntPtr hDevice, ref XRay_SENSOR_INFO pSensorInfo);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_SetSensorInfo(IntPtr hDevice, XRay_EEPROM_INFO EepromInfo);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetStatus(IntPtr hDevice, ref XRay_STATUS pStatus);

            /// <summary>
            /// pParams is an untyped pointer, so a parameter block such as XRay_PARAM_DEMONIAC must
            /// be copied to and from unmanaged memory by the caller. eSensorType crosses as a plain
            /// int because tSensorType has the default int underlying type.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetParameters(IntPtr hDevice, IntPtr pParams, tSensorType eSensorType);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_SetParameters(IntPtr hDevice, IntPtr pParams, tSensorType eSensorType);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_ArmDevice(IntPtr hDevice, int nMode);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_DisarmDevice(IntPtr hDevice);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_WaitForImage(IntPtr hDevice, int nTimeout);

            /// <summary>
            /// This and the next query return byte counts by reference, and XRay_GetImageFile takes
            /// two caller-owned buffers together with their sizes.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetImageFileSize(IntPtr hDevice, ref int pFileSize);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetContextualDatasSize(IntPtr hDevice, ref int pFileSize);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetImageFile(IntPtr hDevice, IntPtr pImageFile, int nBufferImageSize,
                IntPtr pContextualDatas, int nContextualDatasSize);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetLastError();

            /// <summary>
            /// The text is written into a caller-allocated buffer of nBufferSize bytes, so the
            /// caller also frees it.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_GetLastErrorText(IntPtr pcBuffer, int nBufferSize);

            /// <summary>
            /// Paths are marshaled as LPStr, which means null-terminated ANSI strings, so
            /// characters outside the ANSI code page cannot round-trip.
            /// </summary>
            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_LoadCorrectionImageFile(IntPtr hDevice,
                [In] [MarshalAs(UnmanagedType.LPStr)] string pcCorrectionImageFile);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_ApplyCorrectionToImage(IntPtr hDevice,
                [In] [MarshalAs(UnmanagedType.LPStr)] string pcImageFile, int nBinning);

            [DllImport("libioxrayusb", CallingConvention = CallingConvention.Cdecl)]
            public static extern int XRay_AutoTest(IntPtr hDevice, int nAutoTestMode, ref int pnTestResult);
        }

        /// <summary>
        /// Implicit numbering gives 0, 1 and 2. Reordering or inserting members changes the values
        /// sent to and read from the native side.
        /// </summary>
        public enum tSensorType
        {
            eUnknownSensor,
            eDemoniac900,
            eDemoniac600
        }

        /// <summary>
        /// The ByValTStr fields are inline fixed-length character arrays of 260 and 32 chars,
        /// marshaled as ANSI by the struct default. Field order is the native layout, so fields
        /// must not be reordered.
        /// </summary>
        public struct XRay_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string pcDeviceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string pcModelName;

            public byte LinkSpeedUsb;
            public byte cInUse;

            public tSensorType eSensorType;
        }

        /// <summary>
        /// The block is 64 bytes inline (16 + 16 + 32) and is passed by value to
        /// XRay_SetSensorInfo. Arrays assigned here are expected to have exactly the SizeConst
        /// lengths.
        /// </summary>
        public struct XRay_EEPROM_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] pcUserName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] pcSpare1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] pcSpare2;
        }

        /// <summary>
        /// The block holds nine named settings followed by eight reserved ints: 17 four-byte
        /// fields, 68 bytes in total, in the order the native side reads them.
        /// </summary>
        public struct XRay_PARAM_DEMONIAC
        {
            public int nIntegerMode;
            public int nIntegrationTime;
            public int nBiningMode;
            public int nTriggerMode;
            public int nTriggeringLevel;
            public int nChainOffsetSelection;
            public int nManualChainOffset;
            public int nAutoRearm;
            public int nGain;
            public int nReserved1;
            public int nReserved2;
            public int nReserved3;
            public int nReserved4;
            public int nReserved5;
            public int nReserved6;
            public int nReserved7;
            public int nReserved8;
        }

        /// <summary>
        /// The byte arrays are copied inline at their SizeConst lengths, and EepromInfo is embedded
        /// inline rather than referenced. The four-byte pcSerialNumber fits the uint range that
        /// GetE2VSerial produces.
        /// </summary>
        public struct XRay_SENSOR_INFO
        {
            public ushort usWidth;
            public ushort usHeight;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] pcChipNumber;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] pcChipVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] pcClientCode;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] pcClientVar;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] pcSerialNumber;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] pcID;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] pcLaserUnicID;

            public XRay_EEPROM_INFO EepromInfo;
        }

        public struct XRay_STATUS
        {
            public uint ulStatus;
        }

        public static bool IsInitialized { get; set; }

        /// <summary>
        /// Returns silently on XRAY_ERR_NONE. Otherwise the exception message carries the library's
        /// last error code, not retCode. Any nonzero handle is disarmed and closed first, ignoring
        /// those calls' results, so after a throw the handle is dead and must not be reused. Pass
        /// IntPtr.Zero when no device is open.
        /// </summary>
        public static void ThrowSensorExceptionForRetCode(int retCode, string functionName, IntPtr deviceHandle)
        {
            if (retCode == NativeConstants.XRAY_ERR_NONE)
                return;

            // This is read before the cleanup calls, which could otherwise replace the error being
            // reported.
            var lastError = NativeMethods.XRay_GetLastError();

            if (deviceHandle != IntPtr.Zero)
            {
                NativeMethods.XRay_DisarmDevice(deviceHandle);
                NativeMethods.XRay_CloseDevice(deviceHandle);
            }

            throw new Exception($"An error occured. Function: {functionName} Return Code: {lastError}");
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits in enumeration order, and the string is
        /// parsed as one hex number. Example: {0x00, 0x01, 0xE2, 0x40} gives "0001E240", which is
        /// 123456. An empty sequence gives an empty string and uint.Parse throws FormatException,
        /// while more than eight significant hex digits throw OverflowException.
        /// </summary>
        public static uint GetE2VSerial(IEnumerable<byte> bytes)
        {
            var sHex = bytes.Aggregate(string.Empty,
                (current, t) => current + $"{t:X2}");

            return uint.Parse(sHex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// A new Image&lt;L8&gt; starts all black (0), and only the corner triangles are filled
        /// white (255). Any other sensor type, including eUnknownSensor, returns the blank image.
        /// The corner coordinates are fixed and not scaled from width and height, so they meet the
        /// image edges only when the size matches the sensor's full or binned dimensions. The
        /// caller owns the returned image and disposes it.
        /// </summary>
        public static Image<L8> CreateSensorMask(tSensorType sensorType, int width, int height, bool binned)
        {
            var image = new Image<L8>(width, height);

            if (sensorType == tSensorType.eDemoniac600)
            {
                // Both triangles have right angles at the bottom corners with 121-pixel legs,
                // since 1579 - 1458 = 121. The right one mirrors the left about x = 1049, which is
                // why 1049 - 121 = 928.
                PointF[] bottomLeft = {
                    new PointF(0, 1458),
                    new PointF(121, 1579),
                    new PointF(0, 1579)
                };

                PointF[] bottomRight = {
                    new PointF(1049, 1458),
                    new PointF(928, 1579),
                    new PointF(1049, 1579)
                };

                // Halving keeps fractional values, so (121, 1579) becomes (60.5, 789.5) and is not
                // rounded to whole pixels.
                if (binned)
                {
                    for (var i = 0; i < bottomLeft.Length; i++)
                    {
                        bottomLeft[i] = new PointF(bottomLeft[i].X / 2, bottomLeft[i].Y / 2);
                    }

                    for (var i = 0; i < bottomRight.Length; i++)
                    {
                        bottomRight[i] = new PointF(bottomRight[i].X / 2, bottomRight[i].Y / 2);
                    }
                }

                image.Mutate(x => x.FillPolygon(Color.White, bottomLeft).FillPolygon(Color.White, bottomRight));
            }
            else if (sensorType == tSensorType.eDemoniac900)
            {
                // The top triangles have 120-pixel legs. The bottom ones have 226-pixel legs,
                // since 1895 - 1669 = 226 and 1367 - 226 = 1141, and the right side mirrors the
                // left about x = 1367.
                PointF[] topLeft = {
                    new PointF(120, 0),
                    new PointF(0, 120),
                    new PointF(0, 0)
                };

                PointF[] topRight = {
                    new PointF(1247, 0),
                    new PointF(1367, 120),
                    new PointF(1367, 0)
                };

                PointF[] bottomLeft = {
                    new PointF(0, 1669),
                    new PointF(226, 1895),
                    new PointF(0, 1895)
                };

                PointF[] bottomRight = {
                    new PointF(1367, 1669),
                    new PointF(1141, 1895),
                    new PointF(1367, 1895)
                };

                if (binned)
                {
                    for (var i = 0; i < topLeft.Length; i++)
                    {
                        topLeft[i] = new PointF(topLeft[i].X / 2, topLeft[i].Y / 2);
                    }

                    for (var i = 0; i < topRight.Length; i++)
                    {
                        topRight[i] = new PointF(topRight[i].X / 2, topRight[i].Y / 2);
                    }

                    for (var i = 0; i < bottomLeft.Length; i++)
                    {
                        bottomLeft[i] = new PointF(bottomLeft[i].X / 2, bottomLeft[i].Y / 2);
                    }

                    for (var i = 0; i < bottomRight.Length; i++)
                    {
                        bottomRight[i] = new PointF(bottomRight[i].X / 2, bottomRight[i].Y / 2);
                    }
                }

                // All four fills run in one Mutate pass. They use the same color over separate
                // corners, so their order does not change the result.
                image.Mutate(x => x.FillPolygon(Color.White, topLeft)
                                   .FillPolygon(Color.White, topRight)
                                   .FillPolygon(Color.White, bottomLeft)
                                   .FillPolygon(Color.White, bottomRight));
            }

            return image;
        }
    }
}
