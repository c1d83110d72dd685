/*
 * Static extension helpers shared by the data models. They compare doubles within a tolerance,
 * convert between DateTime and Unix-epoch milliseconds, and force a DateTime to UTC. They also map
 * between MIME content types, Format values, format names and file extensions, convert
 * comma-separated integer lists, and read typed DataRow cells. The epoch methods pair up, so a
 * value written by ToEpochMilliseconds reads back to the millisecond with
 * ToDateTimeFromEpochMilliseconds. Likewise, FromIntArrayToString output parses back with
 * FromStringToIntArray. Every mapping switch matches exactly and case-sensitively, and throws
 * ArgumentOutOfRangeException for anything outside its six known entries.
 */
using System;
using System.Data;
using System.Globalization;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common
{
    public static class Extensions
    {
        /// <summary>
        /// True when the gap is within precision, bounds included: 1.0 and 1.00005 with precision
        /// 0.0001 differ by 0.00005, so the result is true. A NaN on either side makes the
        /// comparison false.
        /// </summary>
        public static bool AlmostEquals(this double double1, double double2, double precision)
        {
            return Math.Abs(double1 - double2) <= precision;
        }

        /// <summary>
        /// Uses a fixed tolerance of 0.0001.
        /// </summary>
        public static bool AlmostEquals(this double double1, double double2)
        {
            return AlmostEquals(double1, double2, 0.0001);
        }

        /// <summary>
        /// The subtraction compares ticks and ignores Kind, so dateTime is counted as UTC whatever
        /// its Kind; pass it through ForceUtc first when it may be local. The cast truncates toward
        /// zero: 1970-01-01 00:00:01.5009 UTC is 1500.9 ms and gives 1500.
        /// </summary>
        public static long ToEpochMilliseconds(this DateTime dateTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)dateTime.Subtract(epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Same conversion, with null passed through unchanged.
        /// </summary>
        public static long? ToEpochMilliseconds(this DateTime? dateTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dateTime.HasValue ? (long)dateTime.Value.Subtract(epoch).TotalMilliseconds : (long?)null;
        }

        /// <summary>
        /// The result always has Kind Utc: 1500 gives 1970-01-01 00:00:01.5 UTC, and negative
        /// values give dates before 1970.
        /// </summary>
        public static DateTime ToDateTimeFromEpochMilliseconds(this long milliseconds)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(milliseconds);
        }

        public static DateTime? ToDateTimeFromEpochMilliseconds(this long? milliseconds)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return milliseconds.HasValue ? epoch.AddMilliseconds(milliseconds.Value) : (DateTime?)null;
        }

        /// <summary>
        /// Unspecified values are only relabeled as UTC and keep their clock time. Local values are
        /// shifted by the local offset, and Utc values pass through.
        /// </summary>
        public static DateTime ForceUtc(this DateTime dateTime)
        {
            return dateTime.Kind switch
            {
                DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                _ => dateTime
            };
        }

        /// <summary>
        /// Matches the exact lower-case type strings; a null, differently cased or unlisted type
        /// throws.
        /// </summary>
        public static Format FromContentTypeToFormat(this string contentType)
        {
            return contentType switch
            {
                "image/png" => Format.Png,
                "image/jpeg" => Format.Jpeg,
                "application/ply" => Format.Ply,
                "application/sla" => Format.Stl,
                "application/dicom" => Format.Dcm,
                "application/zip" => Format.Zip,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Pairs with FromExtensionToContentType. JPEG maps to ".jpg", so ".jpeg" is not accepted
        /// in the reverse direction.
        /// </summary>
        public static string FromContentTypeToExtension(this string contentType)
        {
            return contentType switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "application/ply" => ".ply",
                "application/sla" => ".stl",
                "application/dicom" => ".dcm",
                "application/zip" => ".zip",
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static string FromFormatToContentType(this Format format)
        {
            return format switch
            {
                Format.Png => "image/png",
                Format.Jpeg => "image/jpeg",
                Format.Ply => "application/ply",
                Format.Stl => "application/sla",
                Format.Dcm => "application/dicom",
                Format.Zip => "application/zip",
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Takes Format names as text, such as "Png", and returns the same types as the Format
        /// overload.
        /// </summary>
        public static string FromFormatToContentType(this string format)
        {
            return format switch
            {
                "Png" => "image/png",
                "Jpeg" => "image/jpeg",
                "Ply" => "application/ply",
                "Stl" => "application/sla",
                "Dcm" => "application/dicom",
                "Zip" => "application/zip",
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// The extension must include the leading dot and be lower case: ".PNG" or "png" throws.
        /// </summary>
        public static string FromExtensionToContentType(this string extension)
        {
            return extension switch
            {
                ".png" => "image/png",
                ".jpg" => "image/jpeg",
                ".ply" => "application/ply",
                ".stl" => "application/sla",
                ".dcm" => "application/dicom",
                ".zip" => "application/zip",
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Null or empty input gives an empty array. Empty pieces are dropped and Int32.Parse
        /// accepts surrounding spaces, so "3, 5,,7" gives [3, 5, 7]. A non-numeric piece throws
        /// FormatException, and a value outside Int32 range throws OverflowException.
        /// </summary>
        public static int[] FromStringToIntArray(this string arrayString)
        {
            if (String.IsNullOrEmpty(arrayString)) return Array.Empty<int>();

            string[] stringArray = arrayString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var intArray = new int[stringArray.Length];
            for (int i = 0; i < stringArray.Length; i++)
            {
                intArray[i] = Int32.Parse(stringArray[i], CultureInfo.InvariantCulture);
            }

            return intArray;
        }

        /// <summary>
        /// Writes invariant-culture numbers joined by commas with no spaces, so [3, 5, 7] gives
        /// "3,5,7". An empty array gives an empty string, which FromStringToIntArray reads back as
        /// an empty array.
        /// </summary>
        public static string FromIntArrayToString(this int[] intArray)
        {
            var stringArray = new string[intArray.Length];
            for (int i = 0; i < intArray.Length; i++)
            {
                stringArray[i] = intArray[i].ToString(CultureInfo.InvariantCulture);
            }

            var arrayString = String.Join(",", stringArray);
            return arrayString;
        }
        
        /// <summary>
        /// Unboxes the cell directly, so T must match the stored type exactly: a DBNull cell, or an
        /// Int32 cell read as long, throws InvalidCastException. A missing column name throws from
        /// the DataRow indexer.
        /// </summary>
        public static T GetColumnData<T>(this DataRow dataRow, string columnName)
        {
            return (T)dataRow[columnName];
        }
        
        /// <summary>
        /// Returns valueIfDbNull for a DBNull cell; any other cell follows the same exact-type
        /// rule.
        /// </summary>
        public static T GetColumnData<T>(this DataRow dataRow, string columnName, T valueIfDbNull)
        {
            return dataRow[columnName] == DBNull.Value ? valueIfDbNull : (T)dataRow[columnName];
        }
    }
}
