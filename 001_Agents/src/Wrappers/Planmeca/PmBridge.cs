using System;
using System.Runtime.InteropServices;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.Planmeca
{
    /// <summary>
    /// P/Invoke declarations for the libPmBridge native library.
    /// Every export uses __stdcall, so every P/Invoke below declares
    /// CallingConvention.StdCall.
    /// </summary>
    public static class PmBridge
    {
        /// <summary>
        /// Indices into the image parameters that DxInquireImage fills.
        /// </summary>
        public enum DxInfo
        {
            /// <summary>
            /// These values are array offsets, not flags, so they must match the positions the
            /// native side writes.
            /// </summary>
            lPara_imageID = 0,
            lPara_iExposureType = 1
        }

        /// <summary>
        /// Structure to store image counts per category
        /// </summary>
        public struct ImageCount
        {
            /// <summary>
            /// This is passed by ref and filled by DxSelectPatient, so its layout must stay a
            /// single short to match the native side.
            /// </summary>
            public short nImageCount;
        }

        /// <summary>
        /// Function return codes
        /// These error codes are a subset of those relevant for Planmeca Dimaxis.
        /// Refer to Dimaxis Programming Interface documentation for complete list.
        /// </summary>
        public const short PMB_OK = 0;                        /* OK, no error */
        public const short PMB_DX_NOT_RUNNING = 1;            /* DIMAXIS is not running */
        public const short PMB_PATIENT_NOT_FOUND = 3;         /* patient not found */
        public const short PMB_DX_BUSY = 9;                   /* DIMAXIS is busy */
        public const short PMB_WRITE_IMAGE_FAILED = 14;       /* writing image failed */

        /// <summary>
        /// The path has no extension, so the runtime also probes platform-specific names such as
        /// libPmBridge.so. DxStart returns ulong rather than short, so its result cannot go
        /// straight into CheckPmBridgeReturn.
        /// </summary>
        [DllImport("/usr/local/lib/libPmBridge", ExactSpelling = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "DxStart")]
        public static extern ulong DxStart();

        /// <summary>
        /// With ExactSpelling false, the runtime may also look for A- or W-suffixed entry points.
        /// CharSet does not affect byte[] parameters; the bytes go across as-is, so the caller
        /// fixes their encoding.
        /// </summary>
        [DllImport("/usr/local/lib/libPmBridge", ExactSpelling = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "DxSelectPatient")]
        public static extern short DxSelectPatient(
            byte[] strID,
            ref ImageCount pnImageCount);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxInsertPatient", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxInsertPatient(
            byte[] bytePatientIDAscii,
            byte[] byteFamilyName,
            byte[] byteFirstName,
            byte[] byteBirthDateAscii,
            byte[] byteDoctor);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxUpdatePatient_Ex", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxUpdatePatient_Ex(
            byte[] bytePatientIDAscii,
            byte[] byteFamilyName,
            byte[] byteFirstName,
            byte[] byteBirthDateAscii,
            byte[] byteDoctor,
            byte[] byteGender);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxDeselectPatient", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxDeselectPatient();

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxSetWindowPlacement", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxSetWindowPlacement(
            uint nImageID);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxSelectRmxModule", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxSelectRmxModule(
            int nModule);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxExit", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxExit();

        /// <summary>
        /// Only the address of one long is passed, with no length. The native side writes
        /// parameters at the DxInfo indices relative to that address, so the caller's reference
        /// must point into storage large enough for them.
        /// </summary>
        [DllImport("/usr/local/lib/libPmBridge", ExactSpelling = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "DxInquireImage")]
        public static extern short DxInquireImage(
            short index,
            ref long lParams,
            ref short arrToothMask);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxGetOverviewImageByID", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxGetOverviewImageByID(
            int nImageID,
            short nFileFormat,
            byte[] byteFileName);

        [DllImport("/usr/local/lib/libPmBridge", EntryPoint = "DxGetImageByID", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short DxGetImageByID(
            int nImageID,
            short nConvertTo8bit,
            short nEnhance,
            short nFileFormat,
            byte[] byteFileName);

        [DllImport("/usr/local/lib/libPmBridge", ExactSpelling = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "DxOpenImage")]
        public static extern short DxOpenImage(
            short nIndex,
            int nImageID);

        /// <summary>
        /// Checks the return code from a PmBridge function call and throws an exception
        /// if the call did not complete successfully.
        /// </summary>
        /// <param name="functionName">The name of the function that was called</param>
        /// <param name="returnCode">The value returned by the function</param>
        /// <exception cref="Exception">
        /// Thrown when the function return code indicates an error condition
        /// </exception>
        public static void CheckPmBridgeReturn(string functionName, short returnCode)
        {
            // Every non-zero code throws the same Exception type, so PMB_DX_BUSY cannot be told
            // apart from a hard failure except by the numeric code in the message, e.g. "PmBridge
            // DxSelectPatient returned 9".
            if (returnCode != PMB_OK)
            {
                throw new Exception($"PmBridge {functionName} returned {returnCode}");
            }
        }

        /// <summary>
        /// Convert the an array of Planmeca Dimaxis tooth mask values to FDI tooth               
        /// numbers.
        /// </summary>
        /// <param name="toothMask">
        /// Planmeca Dimaxis tooth mask array. Valid element indices range from 1 to 32. A non-zero entry
        /// indicates the tooth is selected.
        /// 
        /// Tooth positions are specified by Planmeca Dimaxis from 1 (8 on Dimaxis image) to 32 (1 on Dimaxis image).
        /// Mandibular teeth are specified at positions (using Dimaxis numbering) 16 and down to 9 and from 25 to 32.
        /// </param>
        /// <returns>An array of FDI tooth numbers. An empty array is returned if all entries in the tooth mask
        /// are set to 0.</returns>
        public static int[] DxToothMaskToToothNumbers(short[] toothMask)
        {
            // Index 0 is never read, so a mask of length 0 or 1 yields an empty array, and a null
            // mask throws on its Length. Positions 1–8 map to 9 − i and 17–24 to 41 − i; for
            // example, 1 gives 8, 17 gives 24 and 24 gives 17. Every other index, including
            // anything above 32, goes to UniversalToFdi unchanged. The results come out in mask
            // index order and are not sorted.
            var toothCodes = new System.Collections.Generic.List<int>();

            // iterate over entries in tooth mask
            for (int i = 1; i < toothMask.Length; i++)
            {
                // if tooth is selected
                if (toothMask[i] != 0)
                {
                    // map from Planmeca tooth number to FDI tooth number
                    if (i < 9)
                    {
                        // right maxillary teeth
                        toothCodes.Add(ToothUtility.UniversalToFdi(9 - i, true));
                    }
                    else if (i > 16
                        && i < 25)
                    {
                        // left maxillary teeth
                        toothCodes.Add(ToothUtility.UniversalToFdi(16 + (25 - i), true));
                    }
                    else
                    {
                        // mandibular teeth
                        toothCodes.Add(ToothUtility.UniversalToFdi(i, true));
                    }
                }
            }

            return toothCodes.ToArray();
        }
    }
}
