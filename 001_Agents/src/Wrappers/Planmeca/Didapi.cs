using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Acquisition_Agent.Wrappers.Planmeca {
    /// <summary>
    /// Constants and P/Invoke bindings for the native DIDAPI library. Every import loads from the
    /// absolute path /usr/local/lib/Didapi with the Cdecl convention, so moving the library means
    /// changing each attribute. Most calls return an Int16 status. Every integer constant here lies
    /// in the Int16 range, which lets these Int32 constants serve as case labels in switches on
    /// those statuses; a constant outside -32768 to 32767 would no longer compile there.
    /// </summary>
    public static class Didapi {
        public const Int32 FALSE = 0;

        public const String _DIDAPI_H_ = "";


        /*
         * ===============================================================
         * Xray types
         * ===============================================================
         */

        public const Int32 DIDAPI_XRAY_PAN = 1;         // Panoramic
        public const Int32 DIDAPI_XRAY_CEPH = 2;        // Cephalometric
        public const Int32 DIDAPI_XRAY_INTRA = 3;       // Intraoral
        /// <summary>
        /// Lies outside the 1 to 3 range of the real X-ray types, so a range check on the type
        /// rejects a disconnected device.
        /// </summary>
        public const Int32 DIDAPI_XRAY_NONE = 100;      // Used if device is not connected

        /*
         * ===============================================================
         * Flip modes
         * ===============================================================
         */

        public const Int32 DIDAPI_FM_LEFT = 1;
        public const Int32 DIDAPI_FM_RIGHT = 2;
        public const Int32 DIDAPI_FM_TOP = 3;
        public const Int32 DIDAPI_FM_BOTTOM = 4;

        /*
         * ===============================================================
         * Image formats
         * ===============================================================
         */

        public const Int32 DIDAPI_RAW = 1;	// RAW Binary (16 bits/pixel)
        public const Int32 DIDAPI_RAW8B = 2;	// RAW Binary (8 bits/pixel)
        public const Int32 DIDAPI_TIFF = 3;	// Uncompressed TIFF 6.0 (8 bits/pixel)
        public const Int32 DIDAPI_TIFF16B = 4;	// Uncompressed TIFF 6.0 (16 bits/pixel)
        public const Int32 DIDAPI_JPEG_8 = 7;	// JPEG (8 bits/pixel)
        public const Int32 DIDAPI_JPEG_12 = 8;	// JPEG (12 bits/pixel)

        /*
         * ===============================================================
         * General X-ray parameter commands
         * These commands are used when inquire/get/set parameters.
         * ===============================================================
         */

        public const Int32 DIDAPI_INQUIRE_PARAM = 1;
        public const Int32 DIDAPI_GET_PARAM = 2;
        public const Int32 DIDAPI_SET_PARAM = 3;
        public const Int32 DIDAPI_LAST_PARAM = 4;

        /*
         * ===============================================================
         * Maximum number of parameters
         * This constant defines the size of parameter table.
         * ===============================================================
         */
        public const Int32 DIDAPI_MAX_PARAM = 30;

        /*
         * ===============================================================
         * This value is used to reset parameter values or is returned by
         * DIDAPI_get_Dparam or DIDAPI_get_Sparam function  when requested
         * value is not available (i.e. file mode is used).
         * ===============================================================
         */
        public const Int32 DIDAPI_VALUE_NOT_USED = -32767;

        /*
         * ===============================================================
        * General X-ray parameters
         * Indexed parameters used with all X-ray devices.
         * ===============================================================
         */
        public const Int32 DIDAPI_PARAM_COUNT = 0;       // Number of valid particular parameters
        public const Int32 DIDAPI_PARAM_MODE = 1;        // Pan / Ceph / Intra
        public const Int32 DIDAPI_PARAM_PROG = 2;
        /// <summary>
        /// Shares index 2 with DIDAPI_PARAM_PROG. Both names address the same table slot, so a
        /// table carries only one of the two values at a time.
        /// </summary>
        public const Int32 DIDAPI_PARAM_MAGNIFICATION = 2;       //Magnification factor
        public const Int32 DIDAPI_PARAM_VOLTAGE = 3;       // Voltage [kV]
        public const Int32 DIDAPI_PARAM_CURRENT = 4;       // Current [mA]
        public const Int32 DIDAPI_PARAM_TIME = 5;       // Exp. Time [s]
        public const Int32 DIDAPI_PARAM_XPOSITION = 6;       // X-position (motorized devices)
        public const Int32 DIDAPI_PARAM_YPOSITION = 7;       // Y-position (motorized devices)
        public const Int32 DIDAPI_PARAM_ZPOSITION = 8;       // Z-position (motorized devices)
        public const Int32 DIDAPI_PARAM_PHI_ANGLE = 9;       // Phi (=Y-axis) angle (motorized devices)
        public const Int32 DIDAPI_PARAM_THETA_ANGLE = 10;      // Theta (=X-axis) angle (motorized devices)
        public const Int32 DIDAPI_PARAM_RHO_ANGLE = 11;      // Rho (=Z-axis) angle (motorized devices)
        public const Int32 DIDAPI_PARAM_COLLIMATOR_NUMBER = 12;      // Intra Beam: 1-5

        /*
         * The following indexed parameters are used to store Pan./Ceph.
         * program-specific parameters. The parameters, which are have to be
         * defined by user application, are passed to X-ray device with CEPH_PROG
         * and PAN_PROGRAM tags and available for integration software for
         * advanced image processing.
         */
        public const Int32 DIDAPI_PARAM_CEPH_PROGRAM = 13;      // Ceph. program index
        public const Int32 DIDAPI_PARAM_CEPH_FLAGS = 14;      // Ceph parameter flags.


        /*
         * ===============================================================
         * Particular X-ray parameters (non-indexed values)
         * kV, mA, time -parameters are mandatory for all applications.
         * ===============================================================
         */

         // Panoramic X-ray device

        public const Int32 DIDAPI_PARAM_PAN_PROGRAM = 13;      // Pan. program index
        /// <summary>
        /// Indices 13 to 15 mean different things per device. 13 is also DIDAPI_PARAM_CEPH_PROGRAM,
        /// 14 is also the Ceph and Intra flags, and 15 is also DIDAPI_PARAM_SEND_KEY_CMD. Read
        /// these slots only after knowing which device filled the table.
        /// </summary>
        public const Int32 DIDAPI_PARAM_PAN_CHILDMODE = 14;      // Pan. child mode flag
        public const Int32 DIDAPI_PARAM_PAN_JAW_FORM = 15;      // Pan. jaw form (DIDAPI_PAN_JAW_FORM_NORMAL / DIDAPI_PAN_JAW_FORM_SQUARE)
        public const Int32 DIDAPI_PARAM_PAN_JAW_WIDTH = 16;      // Pan. jaw width (DIDAPI_PAN_JAW_WIDTH_NORMAL / DIDAPI_PAN_JAW_WIDTH_LARGE)
        public const Int32 DIDAPI_PARAM_PAN_EXP_COUNTER = 17;      // Pan. exposure counter
        public const Int32 DIDAPI_PARAM_PAN_PROGRAM_PARAM = 18;      // Pan. program-specific parameter (0..10 reserved) - More...
        public const Int32 DIDAPI_PARAM_PAN_TMJ_LEFT_ANGLE = 19;      // Pan. TMJ left angle
        public const Int32 DIDAPI_PARAM_PAN_TMJ_RIGHT_ANGLE = 20;      // Pan. TMJ right angle
        public const Int32 DIDAPI_PARAM_PAN_PA_RULER = 21;      // Pan. A-P ruler

        // Intraoral X-ray device

        public const Int32 DIDAPI_PARAM_INTRA_FLAGS = 14;      // Intra parameter flags
        public const Int32 DIDAPI_PARAM_SEND_KEY_CMD = 15;      // Intra: send command for setting operation modes - More...

        // Dixi-specific parameters

        public const Int32 DIDAPI_PARAM_DIXI_SENSOR_TYPE = 22;      // Sensor type (for more information, see Sensor types in didapi_diffs.h)
        public const Int32 DIDAPI_PARAM_SENSOR_SERNUM_LOWORD = 23;      // Sensor serialnumber (trailing part of sensor serialnumber >= 10000, can be simply used as sensor serialnumber) - More...
        public const Int32 DIDAPI_PARAM_SENSOR_SERNUM_HIWORD = 24;      // Sensor serialnumber (leading part of sensor serialnumber) - More...

        // Clip levels

        public const Int32 DIDAPI_PARAM_12BIT_CLIP_LEVEL_HIGH_FIXED = 25;      // 12-bit clip level (high end)
        public const Int32 DIDAPI_PARAM_12BIT_CLIP_LEVEL_HIGH_USED = 26;      // 12-bit clip level (high end) chosen by the auto exposure
        public const Int32 DIDAPI_PARAM_12BIT_CLIP_LEVEL_LOW_FIXED = 27;      // 12-bit clip level (low end)
        /// <summary>
        /// The highest index is 28, which fits a table of DIDAPI_MAX_PARAM (30) entries. An index
        /// above 29 would need a larger table than DIDAPI_MAX_PARAM describes.
        /// </summary>
        public const Int32 DIDAPI_PARAM_12BIT_CLIP_LEVEL_LOW_USED = 28;      // 12-bit clip level (low end) chosen by the auto exposure

        /* Ceph parameter flags */

        public const Int32 DIDAPI_CEPH_FLAG_SOFTTISSUE_NEEDED = 1;       // Ceph. soft tissue image needed

        /* Intra parameter flags */

        public const Int32 DIDAPI_INTRA_FLAG_INTRA_CONNECTED = 1;       // Intra connected to PMH
        /// <summary>
        /// Single-bit flags within the DIDAPI_PARAM_INTRA_FLAGS value. Test each with a bitwise
        /// AND, since several can be set at once.
        /// </summary>
        public const Int32 DIDAPI_INTRA_FLAG_kV_AND_EXPTIME_FROM_PC = 2;       // kV and exposure time are set from PC and ignored for X-ray device panel
        public const Int32 DIDAPI_INTRA_FLAG_mA_FROM_PC = 4;       // mA is set from PC and ignored for X-ray device panel
        public const Int32 DIDAPI_INTRA_FLAG_KEY_CMD_FROM_PC = 8;       // Commands from PC are accepted
        public const Int32 DIDAPI_INTRA_FLAG_CHILD_MODE = 16;
        public const Int32 DIDAPI_INTRA_FLAG_ADULT_MODE = 32;
        public const Int32 DIDAPI_INTRA_FLAG_READY_LED = 64;
        public const Int32 DIDAPI_INTRA_FLAG_EXPOSURE_LED = 128;
        /// <summary>
        /// Four-bit field in bits 8 to 11 (0x0F00) holding the preset as 0 to 11. Example: flags
        /// 0x0541 give (0x0541 &amp; 3840) &gt;&gt; 8 = 5, which is preset 6, with the
        /// Intra-connected and ready LED bits also set.
        /// </summary>
        public const Int32 DIDAPI_INTRA_FLAG_PRESET_SETTING = 3840;    // Preset 1 - 12 being set (0 - 11)
        /// <summary>
        /// Two-bit field in bits 12 and 13 (0x3000). Compare flags &amp; 12288 directly with the
        /// DIDAPI_INTRA_MODE_* values below, which already sit in those bits, so no shift is
        /// needed.
        /// </summary>
        public const Int32 DIDAPI_INTRA_FLAG_PRESET_MODE = 12288;   // Present Mode selected bit flags - More...

        /// <summary>
        /// Film is the absence of both mode bits. It can only be detected by comparing the masked
        /// value with 0, not by testing a bit.
        /// </summary>
        public const Int32 DIDAPI_INTRA_MODE_FILM = 0;       // Film mode selected from X-ray device panel
        public const Int32 DIDAPI_INTRA_MODE_DIGI = 4096;      // Digi mode selected from X-ray device panel
        public const Int32 DIDAPI_INTRA_MODE_PHOSPHOR = 8192;      // Phosphor mode selected from X-ray device panel

        // Intra-specific key commands

        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_TOP_LEFT = 1;
        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_MIDDLE_LEFT = 2;
        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_BOTTOM_LEFT = 3;
        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_TOP_RIGHT = 4;
        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_MIDDLE_RIGHT = 5;
        public const Int32 DIDAPI_INTRA_KEY_CMD_PRESET_BOTTOM_RIGHT = 6;
        public const Int32 DIDAPI_INTRA_KEY_CMD_MODE_KEY = 7;
        public const Int32 DIDAPI_INTRA_KEY_CMD_SELECT_KEY = 8;
        public const Int32 DIDAPI_INTRA_KEY_CMD_DOWN_ARROW = 9;
        public const Int32 DIDAPI_INTRA_KEY_CMD_UP_ARROW = 10;
        public const Int32 DIDAPI_INTRA_KEY_CMD_SET_FILM_MODE = 11;
        public const Int32 DIDAPI_INTRA_KEY_CMD_SET_DIGI_MODE = 12;
        public const Int32 DIDAPI_INTRA_KEY_CMD_SET_PHOSPHOR_MODE = 13;

        /*
         * ===============================================================
         * Return constants
         * These constants are returned by DIDAPI library functions
         * or DIDAPI_eventproc -function. Return values are also documented in
         * individual functions.
         * ===============================================================
         */

        public const Int32 DIDAPI_OK = 1;
        public const Int32 DIDAPI_DEV_NOT_PRESENT = 2;
        public const Int32 DIDAPI_NOT_INITIALIZED = 3;
        public const Int32 DIDAPI_OS_ERROR = 4;
        public const Int32 DIDAPI_GRAB_TIMEOUT = 5;
        public const Int32 DIDAPI_TRANSFER_ERROR = 6;
        public const Int32 DIDAPI_GRAB_NOT_READY = 7;
        public const Int32 DIDAPI_GRAB_BUSY = 8;
        /// <summary>
        /// Despite the name, CheckDidapiReturn treats this like any other non-OK code and throws. A
        /// caller that expects it must test the status first.
        /// </summary>
        public const Int32 DIDAPI_GRAB_DONE = 9;
        public const Int32 DIDAPI_BAD_PARAM_INDEX = 10;
        public const Int32 DIDAPI_BAD_PARAM_VALUE = 11;
        public const Int32 DIDAPI_BAD_PARAM_OPERATION = 12;
        public const Int32 DIDAPI_ROI_OUT_OF_BOUNDS = 13;
        public const Int32 DIDAPI_DEV_NOT_CALIBRATED = 14;
        public const Int32 DIDAPI_CALIB_FAILURE = 15;
        public const Int32 DIDAPI_FILE_NOT_OPENED = 16;
        public const Int32 DIDAPI_FILE_WRITE_FAILURE = 17;
        public const Int32 DIDAPI_HW_NOT_PRESENT = 18;
        public const Int32 DIDAPI_BAD_MODE = 19;
        public const Int32 DIDAPI_BAD_PROG = 20;
        public const Int32 DIDAPI_IMAGE_UNFINISHED = 21;
        public const Int32 DIDAPI_OUT_OF_MEMORY = 22;
        public const Int32 DIDAPI_MISSING_TEMP_DIR = 23;                // No information yet
        public const Int32 DIDAPI_NO_IMAGE_DATA = 24;                // No image data available yet
        /// <summary>
        /// Also a non-OK code: CheckDidapiReturn, TryGetDParam and TryGetSParam all throw on it.
        /// </summary>
        public const Int32 DIDAPI_WARNING_OLD_CAL_FILE = 25;                // Old calibration file was found. Remember to do a new calibration/update.
        public const Int32 DIDAPI_INCORRECT_PASSWORD = 26;                // Password was incorrect
        public const Int32 DIDAPI_PAN_SENSOR_NOT_CONNECTED = 27;                // Panoramic sensor not found
        public const Int32 DIDAPI_CEPH_SENSOR_NOT_CONNECTED = 28;                // Cephalometric sensor not found
        public const Int32 DIDAPI_XRAY_BUSY = 29;                // X-ray connection is already in use. Close other program (i.e Romexis) and try again.
        public const Int32 DIDAPI_PC_COMM_DISABLED_IN_XRAY = 30;                // PC control has been disabled in X-ray unit.
        public const Int32 DIDAPI_UNABLE_TO_RESOLVE_HOST_NAME = 31;                // Unable to resolve hostname.
        public const Int32 DIDAPI_UNABLE_TO_MAKE_TCP_CONNECTION = 32;                // Unable to make TCP/IP connection in a specific port.
        public const Int32 DIDAPI_CONNECTION_TO_SENSOR_IS_BAD = 33;                // Connection to a sensor broke down in between an image acquisition. Calibration data is not valid. Dixi-hardware problem.
        public const Int32 DIDAPI_BUFFER_TOO_SMALL_PARAMS = 34;                // Buffer too small. Not enough place for output parameters.
        /// <summary>
        /// TryGetSParam does not list this code. If the native side reports it for the
        /// 256-character buffer, the call ends in an exception rather than an empty string.
        /// </summary>
        public const Int32 DIDAPI_BUFFER_TOO_SMALL_STRINGDATA = 35;                // Unicode-string buffer too small. Not enough place for output data.
        public const Int32 DIDAPI_VALUE_NOT_AVAILABLE = 36;                // Requested dimax image parameter is not available.
        public const Int32 DIDAPI_CANNOT_SET_PARAMETER = 37;                // Parameter setting is not possible at this phase. Check the validity of the tag in the dimax-context.
        public const Int32 DIDAPI_DEVICE_NOT_SELECTED = 38;                // Device is not selected any X-ray device is initialized.
        public const Int32 DIDAPI_INVALID_PARAMETER_VALUE = 39;                // Given value is not valid for requested parameter.
        public const Int32 DIDAPI_X_RAY_NOT_WORKING_PROPERLY = 40;                // X-ray device is not noticing sensor(s). DICDAS restart is required.
        public const Int32 DIDAPI_REMOVE_3D_SENSOR = 41;                // 3D-sensor is still connected. Remove sensor and try again.
        public const Int32 DIDAPI_TOO_OLD_DEVICE_SW = 42;                // X-ray device software version is too old to be supported.


        /*
         * ===============================================================
         * Panoramic X-ray:
         * Predefined set-up values
         * ===============================================================
         */

         // DIDAPI_PARAM_PAN_PROGRAM_PARAM

        public const Int32 DIDAPI_PAN_MODE_NORMAL_RESOLUTION = 4;       // Normal resolution
        /// <summary>
        /// A smaller value means finer resolution: normal 4, medium 3, high 2. Don't treat a larger
        /// number as better quality.
        /// </summary>
        public const Int32 DIDAPI_PAN_MODE_MEDIUM_RESOLUTION = 3;       // Medium resolution
        public const Int32 DIDAPI_PAN_MODE_HIGH_RESOLUTION = 2;       // High resolution

        // DIDAPI_PARAM_PAN_JAW_WIDTH

        public const Int32 DIDAPI_PAN_JAW_WIDTH_NORMAL = 0;
        public const Int32 DIDAPI_PAN_JAW_WIDTH_LARGE = 1;

        // DIDAPI_PARAM_PAN_NARROW

        public const Int32 DIDAPI_PAN_JAW_WIDTH_NARROW = 2;

        // DIDAPI_PARAM_PAN_JAW_FORM

        public const Int32 DIDAPI_PAN_JAW_FORM_NORMAL = 0;
        public const Int32 DIDAPI_PAN_JAW_FORM_SQUARE = 1;
        public const Int32 DIDAPI_PAN_JAW_FORM_PROTRUSIVE = 2;

        /*
         * ===============================================================
         * Intraoral
         * Predefined set-up values
         * ===============================================================
         */

        public const Int32 DIDAPI_TOMO_JAW_BOTH = 2;
        public const Int32 DIDAPI_TOMO_JAW_UPPER = 1;
        public const Int32 DIDAPI_TOMO_JAW_LOWER = 0;
        /// <summary>
        /// Side values reuse 0 and 1 from the jaw values above. They belong to separate tags
        /// (DIDAPI_PTAG_F1_JAW and DIDAPI_PTAG_F1_SIDE and their frame copies), so the same number
        /// is read differently per tag.
        /// </summary>
        public const Int32 DIDAPI_TOMO_JAW_SIDE_LEFT = 0;
        public const Int32 DIDAPI_TOMO_JAW_SIDE_RIGHT = 1;
        public const Int32 DIDAPI_TOMO_IMAGE_SIZE_STD = 0;
        public const Int32 DIDAPI_TOMO_IMAGE_SIZE_FULL = 1;

        public const Int32 DIDAPI_ORIENTATION_UNKNOWN = 0;
        public const Int32 DIDAPI_ORIENTATION_LEFT = 1;
        public const Int32 DIDAPI_ORIENTATION_LEFT_ANTERIOR = 2;
        public const Int32 DIDAPI_ORIENTATION_LEFT_POSTERIOR = 3;
        public const Int32 DIDAPI_ORIENTATION_ANTERIOR_LEFT = 4;
        public const Int32 DIDAPI_ORIENTATION_POSTERIOR_LEFT = 5;
        public const Int32 DIDAPI_ORIENTATION_POSTERIOR = 6;
        public const Int32 DIDAPI_ORIENTATION_ANTERIOR = 7;

        /*
         * ===============================================================
         * Cephalometric
         * Predefined set-up values
         * ===============================================================
         */

        public const Int32 DIDAPI_CEPH_LATERAL = 1;
        /// <summary>
        /// One value covers both PA and AP, so the projection direction can't be told apart from
        /// this value alone.
        /// </summary>
        public const Int32 DIDAPI_CEPH_PA_OR_AP = 2;

        /*
         * ===============================================================
         * Intraoral X-ray:
         * Predefined set-up values
         * ===============================================================
         */

        public const Int32 DIDAPI_INTRA_MODE_NORMAL_RESOLUTION = 2;       // Normal resolution
        /// <summary>
        /// As with the panoramic modes, the higher resolution has the smaller value.
        /// </summary>
        public const Int32 DIDAPI_INTRA_MODE_HIGH_RESOLUTION = 1;       // High resolution

        /*
         * ===============================================================
         * Image acquisition information for DIDAPI_inquire_image
         * and DIDAPI_get_image functions.
         * ===============================================================
         */

        public const Int32 DIDAPI_DEPTH_BYTE = 8;     // Used also as post-processing mode
        /// <summary>
        /// Bits per pixel, so one pixel takes 1 byte at DIDAPI_DEPTH_BYTE and 2 bytes at
        /// DIDAPI_DEPTH_WORD.
        /// </summary>
        public const Int32 DIDAPI_DEPTH_WORD = 16;

        /*
         * ===============================================================
         * Extended image data parameter system
         * ===============================================================
         */

        // Parameter value types
        public const Int32 DIDAPI_VALUE_TYPE_DOUBLE = 0;   // Double-precision floating point number (= DIDAPI_Dparam )
        public const Int32 DIDAPI_VALUE_TYPE_UNICODE_STRING = 1;   // Unicode string (= DIDAPI_Sparam)
        public const Int32 DIDAPI_VALUE_TYPE_NOT_DEFINED = 2;   // Data type is currently undefined. This is usually an error.

        // General configuration parameter identifiers
        public const Int32 DIDAPI_PTAG_ALL_PARAMETERS = 0;    // Request all parameters in one buffer - More...
        /// <summary>
        /// Tag ranges group by hundreds: 100s general, 200s intraoral, 300s ceph, 400s patient and
        /// schedule, 500s image processing, 1000s program data, 1100 to 1419 per-frame data, and
        /// 2000 JPEG.
        /// </summary>
        public const Int32 DIDAPI_PTAG_KV = 100;  // Voltage [kV]
        public const Int32 DIDAPI_PTAG_MA = 101;  // Current [mA]
        public const Int32 DIDAPI_PTAG_EXPTIME = 102;  // Duration of exposure [s]
        public const Int32 DIDAPI_PTAG_MAGNIFICATION = 106;  // Magnification factor (Ceph & Pan)
        public const Int32 DIDAPI_PTAG_DAP = 107;  // Dose-area product ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_BINNING = 108;  // Included binning = 1 - More...
        public const Int32 DIDAPI_PTAG_X_RAY_DEVICE_ID = 109;  // Planmeca X-ray unit serial number
        public const Int32 DIDAPI_PTAG_X_RAY_DEVICE_NAME = 110;  // X-ray unit name
        public const Int32 DIDAPI_PTAG_X_RAY_DEVICE_SW_VERSION = 111;  // X-ray unit software version number
        public const Int32 DIDAPI_PTAG_ORIENTATION = 112;  // Orientation information for Pan and Cephalo images

        // Intraoral configuration parameter identifiers
        public const Int32 DIDAPI_PTAG_SENSOR_TYPE = 200;  // -More...
        public const Int32 DIDAPI_PTAG_PM_INTRA_CONNECTED = 201;  // Intra connected flag
        public const Int32 DIDAPI_PTAG_INTRA_ACCEPTS_KV_AND_S = 202;  // kV and exptime are set from PC
        public const Int32 DIDAPI_PTAG_INTRA_ACCEPTS_MA = 203;  // mA is set from PC
        public const Int32 DIDAPI_PTAG_INTRA_ACCEPTS_KEYCMD = 204;  // Commands from PC are accepted
        public const Int32 DIDAPI_PTAG_INTRA_ADULT_MODE = 205;  // Adult mode selected from X-ray panel
        public const Int32 DIDAPI_PTAG_INTRA_CHILD_MODE = 206;  // Child mode selected from X-ray panel
        public const Int32 DIDAPI_PTAG_INTRA_READY_LED = 207;  // Ready LED (on/off)
        public const Int32 DIDAPI_PTAG_INTRA_EXPOSURE_LED = 208;  // Exposure LED (on/off)
        public const Int32 DIDAPI_PTAG_INTRA_PRESET_SETTING = 209;  // Current DX preset 1 - 12
        public const Int32 DIDAPI_PTAG_INTRA_MODE = 210;  // Current DX mode (Film / Digi / Phosphor)
        public const Int32 DIDAPI_PTAG_INTRA_KEYCMD = 211;  // Last received command from X-ray
        public const Int32 DIDAPI_PTAG_INTRA_IMAGE_FMH_FILTERED = 212;  // whether the image is FMH-postprocessed
        public const Int32 DIDAPI_PTAG_INTRA_CONE_INDEX = 213;  // Current cone index ( Planmeca 4D ) - More...

        // Cephalometric configuration parameter identifiers
        public const Int32 DIDAPI_PTAG_CEPH_PROG = 300;  // Current program index
        public const Int32 DIDAPI_PTAG_CEPH_SIZE_X = 301;  // Image size X ( Max = 2536 )
        /// <summary>
        /// Both maxima fit the Int16 width and height reported by DIDAPI_inquire_image.
        /// </summary>
        public const Int32 DIDAPI_PTAG_CEPH_SIZE_Y = 302;  // Image size Y ( Max = 2440 )
        public const Int32 DIDAPI_PTAG_CEPH_STF_NEEDED = 303;  // Soft tissue needed
        public const Int32 DIDAPI_PTAG_CEPH_ORIENTATION = 304;  // whether lateral or ap / pa

        // Patient and scheduler information tags
        public const Int32 DIDAPI_PTAG_PATIENT_NAME = 400;  // Patient name
        public const Int32 DIDAPI_PTAG_X_RAY_ROOM_NAME = 401;  // X-ray room name
        public const Int32 DIDAPI_PTAG_OFFICE_NAME = 402;  // Office name
        public const Int32 DIDAPI_PTAG_OPERATORS_NAME = 403;  // Operator's name
        public const Int32 DIDAPI_PTAG_DOCTORS_NAME = 404;  // Doctor's name
        public const Int32 DIDAPI_PTAG_SCHEDULED_DATE = 405;  // Scheduled date
        public const Int32 DIDAPI_PTAG_SCHEDULED_TIME = 406;  // Scheduled time
        public const Int32 DIDAPI_PTAG_SCHEDULED_PROG = 407;  // Scheduled xray exam

        // Image parameters
        public const Int32 DIDAPI_PTAG_SENSOR_SERIALNUMBER = 500;  // Serialnumber of used sensor
        public const Int32 DIDAPI_PTAG_GAMMA_USED = 501;  // LUT's gamma value used in PP1.5
        public const Int32 DIDAPI_PTAG_CLIP_HIGH_LEVEL = 502;  // Clip level in PP1.5
        public const Int32 DIDAPI_PTAG_CLIP_LOW_LEVEL = 503;  // Bottom end level in PP1.5
        public const Int32 DIDAPI_PTAG_HIGHEST_VALUE = 504;  // Maximum pixelvalue in current image - More...
        public const Int32 DIDAPI_PTAG_LOG_USED = 505;  // Is logarithmic lookup table used?
        public const Int32 DIDAPI_PTAG_S_CURVE_AFTER_LOG = 506;  // Is quasi-exponential lookup table applied to image?
        public const Int32 DIDAPI_PTAG_LUT_SHIFT = 507;  // Pixel value bit shift: Final value = DIDAPI lookup data > GetLUTShift
        public const Int32 DIDAPI_PTAG_EQN = 508;  // LUT equation - More...
        public const Int32 DIDAPI_PTAG_SENSITIVITY = 509;  // Sensitivity ---- More...
        public const Int32 DIDAPI_PTAG_D = 510;  // LUT parameter ---- More...
        public const Int32 DIDAPI_PTAG_DICE_USED = 511;  // Is ICE - picture enhancement in use ----More...

        // Particular user-application-specific information tags
        public const Int32 DIDAPI_PTAG_PROGRAM = 1000;  // Xray program used in the image
        public const Int32 DIDAPI_PTAG_PROG_MAIN_NAME = 1001;  // Program's main category
        public const Int32 DIDAPI_PTAG_PROG_SUB_NAME = 1002;  //Program's sub category
        public const Int32 DIDAPI_PTAG_NUMBER_OF_FRAMES = 1003;  // Total number of slices of the tomo program
        public const Int32 DIDAPI_PTAG_JAW_SHAPE = 1004;  // Used jaw shape param (0=Square/1=Protrusive)
        public const Int32 DIDAPI_PTAG_JAW_SIZE = 1005;  // Used jaw size param   (0=standard/1=full)
        public const Int32 DIDAPI_PTAG_CHILD_MODE = 1006;  // Whether child mode is used
        public const Int32 DIDAPI_PTAG_SEGMENTATION_MASK_X = 1007;  // X - size of segmentation mask map
        public const Int32 DIDAPI_PTAG_SEGMENTATION_MASK_Y = 1008;  // Y - size of segmentation mask map
        public const Int32 DIDAPI_PTAG_TOMO_TYPE = 1009;  // Narrow beam / Trans tomo
        public const Int32 DIDAPI_PTAG_LAYER_POSITION = 1010;  // Layer position in the case of intraoral tomo ( Planmeca 4D ) - More...
        public const Int32 DIDAPI_PTAG_KV_BEFORE_AEC = 1011;  // kV is reset by AEC but that was first/requested value
        public const Int32 DIDAPI_PTAG_MA_BEFORE_AEC = 1013;  // mA is reset by AEC but that was first/requested value
        public const Int32 DIDAPI_PTAG_PA_RULER = 1015;  // interjaw distance B-3,B-4 and B5 ( applies to CC -200 machines )
        public const Int32 DIDAPI_PTAG_TMJ_LEFT_ANGLE = 1016;  // Left TMJ angle ( applies to CC -200 machines )
        public const Int32 DIDAPI_PTAG_TMJ_RIGHT_ANGLE = 1017;  // Right TMJ angle ( applies to CC -200 machines )
                                                          // Visualix panels' ACQ - frames

        // WARNING!!! In upper limit is also constant 2000 used later in this file! Consider changing bottom values also!
        // First frame
        public const Int32 DIDAPI_PTAG_F1_KV = 1100;  // kV
        /// <summary>
        /// Frame tags follow 1000 + 100 × frame + field, with the same field offsets 0 to 19 in
        /// every frame. Example: DIDAPI_PTAG_F3_DISTANCE = 1000 + 300 + 17 = 1317.
        /// </summary>
        public const Int32 DIDAPI_PTAG_F1_MA = 1101;  // mA
        public const Int32 DIDAPI_PTAG_F1_EXPTIME = 1102;  // Amount of exposure
        public const Int32 DIDAPI_PTAG_F1_X = 1103;  // Image X - size
        public const Int32 DIDAPI_PTAG_F1_Y = 1104;  // Image Y - size
        public const Int32 DIDAPI_PTAG_F1_Z = 1105;  // Image cuttable z - size
        public const Int32 DIDAPI_PTAG_F1_LAYER_THICKNESS = 1106;  // Depth of single layer in loose tomo
        /// <summary>
        /// 0x800000 is bit 23 (8388608). Example: a stored 8388638 means a filled angle of 30, and
        /// a value below 8388608 lacks the flag.
        /// </summary>
        public const Int32 DIDAPI_PTAG_F1_TMJ_LEFT_ANGLE = 1107;  // TMJ left angle: value | 0x800000 if filled
        public const Int32 DIDAPI_PTAG_F1_TMJ_RIGHT_ANGLE = 1108;  // TMJ right angle: value | 0x800000 if filled
        public const Int32 DIDAPI_PTAG_F1_TMJ_LEFT_POS = 1109;  // Left TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F1_TMJ_RIGHT_POS = 1110;  // Right TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F1_JAW_SHAPE = 1111;  // Frame specific jaw shape param
        public const Int32 DIDAPI_PTAG_F1_JAW_SIZE = 1112;  // Frame specific jaw size param
        public const Int32 DIDAPI_PTAG_F1_CHILD_MODE = 1113;  // Whether child mode is used for the frame
        public const Int32 DIDAPI_PTAG_F1_TARGET = 1114;  // Target size
        public const Int32 DIDAPI_PTAG_F1_JAW = 1115;  // Target jaw
        public const Int32 DIDAPI_PTAG_F1_SIDE = 1116;  // Target left / right side
        public const Int32 DIDAPI_PTAG_F1_DISTANCE = 1117;  // CR - Detector distance
        public const Int32 DIDAPI_PTAG_F1_TOMO_ANGLE = 1118;  // Frame starting angle
        public const Int32 DIDAPI_PTAG_F1_TOMO_SIZE = 1119;  // Tomo std vs full

        // second frame
        public const Int32 DIDAPI_PTAG_F2_KV = 1200;  // kV
        public const Int32 DIDAPI_PTAG_F2_MA = 1201;  // mA
        public const Int32 DIDAPI_PTAG_F2_EXPTIME = 1202;  // Amount of exposure
        public const Int32 DIDAPI_PTAG_F2_X = 1203;  // Image X - size
        public const Int32 DIDAPI_PTAG_F2_Y = 1204;  // Image Y - size
        public const Int32 DIDAPI_PTAG_F2_Z = 1205;  // Image cuttable z - size
        public const Int32 DIDAPI_PTAG_F2_LAYER_THICKNESS = 1206;  // Depth of single layer in loose tomo
        public const Int32 DIDAPI_PTAG_F2_TMJ_LEFT_ANGLE = 1207;  // TMJ left angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_TMJ_RIGHT_ANGLE = 1208;  // TMJ right angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_TMJ_LEFT_POS = 1209;  // Left TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_TMJ_RIGHT_POS = 1210;  // Right TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_JAW_SHAPE = 1211;  // Frame specific jaw shape param
        public const Int32 DIDAPI_PTAG_F2_JAW_SIZE = 1212;  // Frame specific jaw size param
        public const Int32 DIDAPI_PTAG_F2_CHILD_MODE = 1213;  // Whether child mode is used for the frame
        public const Int32 DIDAPI_PTAG_F2_TARGET = 1214;  // Target size ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_JAW = 1215;  // Target jaw ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_SIDE = 1216;  // Target left / right side ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_DISTANCE = 1217;  // CR - Detector distance ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_TOMO_ANGLE = 1218;  // Frame starting angle ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F2_TOMO_SIZE = 1219;  // Tomo std vs full

        // Third frame
        public const Int32 DIDAPI_PTAG_F3_KV = 1300;  // kV
        public const Int32 DIDAPI_PTAG_F3_MA = 1301;  // mA
        public const Int32 DIDAPI_PTAG_F3_EXPTIME = 1302;  // Amount of exposure
        public const Int32 DIDAPI_PTAG_F3_X = 1303;  // Image X - size
        public const Int32 DIDAPI_PTAG_F3_Y = 1304;  // Image Y - size
        public const Int32 DIDAPI_PTAG_F3_Z = 1305;  // Image cuttable z - size
        public const Int32 DIDAPI_PTAG_F3_LAYER_THICKNESS = 1306;  // Depth of single layer in loose tomo
        public const Int32 DIDAPI_PTAG_F3_TMJ_LEFT_ANGLE = 1307;  // TMJ left angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_TMJ_RIGHT_ANGLE = 1308;  // TMJ right angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_TMJ_LEFT_POS = 1309;  // Left TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_TMJ_RIGHT_POS = 1310;  // Right TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_JAW_SHAPE = 1311;  // Frame specific jaw shape param
        public const Int32 DIDAPI_PTAG_F3_JAW_SIZE = 1312;  // Frame specific jaw size param
        public const Int32 DIDAPI_PTAG_F3_CHILD_MODE = 1313;  // Whether child mode is used for the frame
        public const Int32 DIDAPI_PTAG_F3_TARGET = 1314;  // Target size ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_JAW = 1315;  // Target jaw ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_SIDE = 1316;  // Target left / right side ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_DISTANCE = 1317;  // CR - Detector distance ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_TOMO_ANGLE = 1318;  // Frame starting angle ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F3_TOMO_SIZE = 1319;  // Tomo std vs full

        // Fourth frame
        public const Int32 DIDAPI_PTAG_F4_KV = 1400;  // kV
        public const Int32 DIDAPI_PTAG_F4_MA = 1401;  // mA
        public const Int32 DIDAPI_PTAG_F4_EXPTIME = 1402;  // Amount of exposure
        public const Int32 DIDAPI_PTAG_F4_X = 1403;  // Image X - size
        public const Int32 DIDAPI_PTAG_F4_Y = 1404;  // Image Y - size
        public const Int32 DIDAPI_PTAG_F4_Z = 1405;  // Image cuttable z - size
        public const Int32 DIDAPI_PTAG_F4_LAYER_THICKNESS = 1406;  // Depth of single layer in loose tomo
        public const Int32 DIDAPI_PTAG_F4_TMJ_LEFT_ANGLE = 1407;  // TMJ left angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_TMJ_RIGHT_ANGLE = 1408;  // TMJ right angle: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_TMJ_LEFT_POS = 1409;  // Left TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_TMJ_RIGHT_POS = 1410;  // Right TMJ position: value | 0x800000 if filled ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_JAW_SHAPE = 1411;  // Frame specific jaw shape param
        public const Int32 DIDAPI_PTAG_F4_JAW_SIZE = 1412;  // Frame specific jaw size param
        public const Int32 DIDAPI_PTAG_F4_CHILD_MODE = 1413;  // Whether child mode is used for the frame
        public const Int32 DIDAPI_PTAG_F4_TARGET = 1414;  // Target size ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_JAW = 1415;  // Target jaw ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_SIDE = 1416;  // Target left / right side ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_DISTANCE = 1417;  // CR - Detector distance ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_TOMO_ANGLE = 1418;  // Frame starting angle ( Planmeca 4D )
        public const Int32 DIDAPI_PTAG_F4_TOMO_SIZE = 1419;  // Tomo std vs full

        /// <summary>
        /// Frame tags must stay below this value. Under the 1000 + 100 × frame scheme, frames 1 to
        /// 9 fit (up to 1999). A tenth frame would start at 2000 and collide with this tag.
        /// </summary>
        public const Int32 DIDAPI_PTAG_JPEG_QUALITY = 2000;  // JPEG-file compression quality

        /*
         * ===============================================================
         * DIDAPI_get_param_table, DIDAPI_set_param_table argument
         * definitions
         * ===============================================================
         */

        /*
         * Device types
         */
        public const Int32 DIDAPI_DEVICE_DIXI1_ISA = 1;        // Old ISA -board
        public const Int32 DIDAPI_DEVICE_DIXI1_PCI = 2;        // PCI1 -board ie. 3D Accuitomo / EWS
        public const Int32 DIDAPI_DEVICE_DIXI2_PCI = 3;        // PCI2 -board
        public const Int32 DIDAPI_DEVICE_DIXI2_USB = 4;        // USB -connected Romexis Dixi -sensor ie. USB Pan
        public const Int32 DIDAPI_DEVICE_DIXI2_ETHERNET = 5;        // Ethernet -board
        public const Int32 DIDAPI_DEVICE_PROLINE_DIMAX1 = 10;        // ProLine
        public const Int32 DIDAPI_DEVICE_PROLINE_DIMAX2_PCI = 11;
        public const Int32 DIDAPI_DEVICE_PROLINE_DIMAX2_ETH = 12;
        public const Int32 DIDAPI_DEVICE_PROMAX_DIMAX2_PCI1 = 13;        // ProMax Ceph
        public const Int32 DIDAPI_DEVICE_PROMAX_DIMAX2_PCI2 = 14;        // ProMax Ceph
        public const Int32 DIDAPI_DEVICE_PROMAX_DIMAX2_ETH = 15;        // ProMax Ceph
        public const Int32 DIDAPI_DEVICE_PROONE = 16;        // ProOne

        /*
         * Tomo types for DIDAPI_PTAG_TOMO_TYPE parameter
         */
        public const Int32 DIDAPI_TOMO_TYPE_NARROW_BEAM = 0;        // For example Accuitomo/EWS
        public const Int32 DIDAPI_TOMO_TYPE_TRANSTOMO = 1;        // For example ProMax 3D & classic.

        /*
         * Tomo layer positions for DIDAPI_PTAG_LAYER_POSITION parameter ( ProOne only )
         */
        public const Int32 DIDAPI_INTRA_SHORT_CONE_SSD_20CM = 0;        // CEM Short cone    ( internal SSD is 20 cm )
        public const Int32 DIDAPI_INTRA_LONG_ROUND_CONE_SSD_30CM = 1;        // CEM Long cone     ( internal SSD is 30 cm )
        public const Int32 DIDAPI_INTRA_RECTANGULAR_B0_SSD_31_2CM = 2;   // CEM Rectangular B0 ( internal SSD is 31.2 cm )
        public const Int32 DIDAPI_INTRA_RECTANGULAR_B1_SSD_31_2CM = 3;   // CEM Rectangular B1 ( internal SSD is 31.2 cm )
        public const Int32 DIDAPI_INTRA_RECTANGULAR_B2_SSD_31_2CM = 4;   // CEM Rectangular B2 ( internal SSD is 31.2 cm )
        public const Int32 DIDAPI_INTRA_RECTANGULAR_CONE_SSD_35CM = 5;   // CEM Rectangular cone    ( internal SSD is 35.0 cm )

        #region ----------- DIDAPI.H Wrappers For DLL Import - argument types adjusted for C# -----------

        /*
         * ===============================================================
         * Public function prototypes
         * ===============================================================
         */

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_initialize(ref Int16 versnr);

        /// <summary>
        /// The ref arguments receive the description of the device at devIndex. typeID goes through
        /// as a raw pointer, so the caller owns that memory and must keep it valid for the call.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_inquire_devices", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_inquire_devices(Int16 devIndex, IntPtr typeID, ref Int16 devType, ref Int16 HWrevision, ref Int16 SWrevision, ref Int16 maxMode, ref Int16 maxProg);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_select_device", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_select_device(Int16 devIndex);

        /// <summary>
        /// Every size comes back as Int16, so a width or height tops out at 32767.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_inquire_image", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_inquire_image(Int16 mode, Int16 prog, Int16 enableCalibration, ref Int16 imageWidth, ref Int16 imageHeight, ref Int16 pixelSizeH, ref Int16 pixelSizeV, ref Int16 pixelDepth, ref Int16 scanDir);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_init_grabbing", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_init_grabbing(Int16 enableCalibration);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_finish_grabbing", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_finish_grabbing();

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_device_status", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_device_status(ref Int16 scanLen);

        /// <summary>
        /// filename is marshalled as a null-terminated 8-bit string. format takes one of the image
        /// format values, such as DIDAPI_TIFF.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_save_image", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_save_image([MarshalAs(UnmanagedType.LPStr)] String filename, ref Int16 OSerror, Int16 format);

        /// <summary>
        /// The native side writes into buffer, so it must hold the requested region at the given
        /// depth. Without skipping, a 1000 × 500 region needs 1,000,000 bytes at DIDAPI_DEPTH_WORD
        /// and 500,000 at DIDAPI_DEPTH_BYTE.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_image", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_image(IntPtr buffer, short depth, short skipFactor, Int16 x, Int16 y, Int16 w, Int16 h);

        /// <summary>
        /// paramData is passed by address. To exchange a whole parameter table, pass the first
        /// element of an Int16 array of DIDAPI_MAX_PARAM entries by ref. A lone Int16 leaves room
        /// for one value only.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_set_params", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_set_params(Int16 operation, ref Int16 paramData);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_Dparam", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_Dparam(int tag, ref double value);

        /// <summary>
        /// length counts characters: TryGetSParam passes 256 for a buffer of 512 bytes.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_Sparam", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_Sparam(int tag, IntPtr buffer, int length);

        /// <summary>
        /// Returns a DIDAPI_VALUE_TYPE_* value. A double tag is read with TryGetDParam and a string
        /// tag with TryGetSParam.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_param_type", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DIDAPI_get_param_type(int tag);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_set_Dparam", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_set_Dparam(int tag, double value);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_set_Sparam", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_set_Sparam(int tag, IntPtr value, int length);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_max_param", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DIDAPI_get_max_param();

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_get_ready_request", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_get_ready_request(ref Int16 flag);

        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_patient_selected", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int16 DIDAPI_patient_selected(Int16 flag);

        /// <summary>
        /// Returns nothing, so there is no status to check.
        /// </summary>
        [DllImport("/usr/local/lib/Didapi", EntryPoint = "DIDAPI_exit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DIDAPI_exit();
        #endregion

        /// <summary>
        /// Throws for every status other than DIDAPI_OK (1), including 0 and the informational
        /// codes. Use it only where any other status is a failure.
        /// </summary>
        public static void CheckDidapiReturn(String functionCall, Int16 returnCode) {
            switch (returnCode) {
                case DIDAPI_OK:
                    break;
                default:
                    // Example message: DIDAPI_select_device returned an error. Code 2. The code
                    // stays numeric; match it against the return constants above.
                    throw new Exception($"{functionCall} returned an error. Code {returnCode}.");
            }
        }

        /// <summary>
        /// Reads a double tag. The three not-available statuses yield 0, the same as a real value
        /// of 0, so callers can't tell a missing value from zero. Any other failure throws.
        /// </summary>
        public static Double TryGetDParam(Int32 tag) {
            // Must be assigned before being passed by ref. It is returned only when the call
            // succeeds.
            Double result = 0d;
            Int16 returnCode = DIDAPI_get_Dparam(tag, ref result);

            switch (returnCode) {
                case DIDAPI_OK:
                    return result;
                // DIDAPI_VALUE_NOT_USED is -32767, just above Int16.MinValue, so it can arrive as
                // an Int16 status.
                case DIDAPI_VALUE_NOT_USED:
                case DIDAPI_VALUE_NOT_AVAILABLE:
                case DIDAPI_INVALID_PARAMETER_VALUE:
                    return 0;
                default:
                    // CheckDidapiReturn always throws here, because DIDAPI_OK was handled above.
                    // The return only satisfies the compiler.
                    CheckDidapiReturn("DIDAPI_get_Dparam", returnCode);
                    return 0;
            }
        }

        /// <summary>
        /// Reads a string tag into a fixed buffer of 256 UTF-16 characters. Not-available statuses
        /// give an empty string, and any other failure throws.
        /// </summary>
        public static String TryGetSParam(Int32 tag) {
            // sizeof(char) is 2 in C#, so this is 512 bytes, enough for the 256 characters passed
            // as the length.
            IntPtr buffer = Marshal.AllocHGlobal(256 * sizeof(char));
            try {
                Int16 returnCode = DIDAPI_get_Sparam(tag, buffer, 256);

                switch (returnCode) {
                    case DIDAPI_OK:
                        // Reads all 256 characters and keeps the part before the first null.
                        // Example: AB followed by a null and leftover data yields AB. With no null
                        // in the buffer, all 256 characters are kept.
                        return Marshal.PtrToStringUni(buffer, 256).Split('\0')[0];
                    case DIDAPI_VALUE_NOT_USED:
                    case DIDAPI_VALUE_NOT_AVAILABLE:
                    case DIDAPI_INVALID_PARAMETER_VALUE:
                        return String.Empty;
                    default:
                        CheckDidapiReturn("DIDAPI_get_Sparam", returnCode);
                        return String.Empty;
                }
            }
            finally {
                // Runs on every path, including the exception thrown from the default case, so the
                // buffer is freed whether the read succeeds or fails.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
