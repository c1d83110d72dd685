/*
 * Converts tooth identifiers between FDI two-digit codes, the Universal numbering and Palmer-style
 * labels. The arrays list FDI codes in Universal order, so an array index plus one is a Universal
 * number. The dictionaries map FDI codes to display strings. The conversion methods, notation
 * formatter and sanitizer all read these shared read-only tables and keep no other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace GalneZo.Common
{
    public static class ToothUtility
    {
        /// <summary>
        /// Index i holds the FDI code of Universal tooth i+1, so 18 is Universal 1 and 48 is
        /// Universal 32.
        /// </summary>
        public static readonly int[] FdiPermanents = { 18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28, 38, 37, 36, 35, 34, 33, 32, 31, 41, 42, 43, 44, 45, 46, 47, 48 };
        public static readonly int[] FdiPrimaries = { 55, 54, 53, 52, 51, 61, 62, 63, 64, 65, 75, 74, 73, 72, 71, 81, 82, 83, 84, 85 };
        /// <summary>
        /// The 32 permanent slots with Universal positions 4 to 13 and 20 to 29 replaced by primary
        /// teeth, so Universal 4 maps to 55 while positions 1 to 3 keep permanent molars 18, 17,
        /// 16.
        /// </summary>
        public static readonly int[] FdiPrimariesPadded = { 18, 17, 16, 55, 54, 53, 52, 51, 61, 62, 63, 64, 65, 26, 27, 28, 38, 37, 36, 75, 74, 73, 72, 71, 81, 82, 83, 84, 85, 46, 47, 48 };

        public static readonly Dictionary<int, string> UsaToothStrings = new()
        {
            { 18, "1" },
            { 17, "2" },
            { 16, "3" },
            { 15, "4" },
            { 14, "5" },
            { 13, "6" },
            { 12, "7" },
            { 11, "8" },
            { 21, "9" },
            { 22, "10" },
            { 23, "11" },
            { 24, "12" },
            { 25, "13" },
            { 26, "14" },
            { 27, "15" },
            { 28, "16" },
            { 38, "17" },
            { 37, "18" },
            { 36, "19" },
            { 35, "20" },
            { 34, "21" },
            { 33, "22" },
            { 32, "23" },
            { 31, "24" },
            { 41, "25" },
            { 42, "26" },
            { 43, "27" },
            { 44, "28" },
            { 45, "29" },
            { 46, "30" },
            { 47, "31" },
            { 48, "32" },

            { 55, "A" },
            { 54, "B" },
            { 53, "C" },
            { 52, "D" },
            { 51, "E" },
            { 61, "F" },
            { 62, "G" },
            { 63, "H" },
            { 64, "I" },
            { 65, "J" },
            { 75, "K" },
            { 74, "L" },
            { 73, "M" },
            { 72, "N" },
            { 71, "O" },
            { 81, "P" },
            { 82, "Q" },
            { 83, "R" },
            { 84, "S" },
            { 85, "T" },
        };


        public static readonly Dictionary<int, string> PalmerToothStrings = new()
        {
            { 18, "UR8" },
            { 17, "UR7" },
            { 16, "UR6" },
            { 15, "UR5" },
            { 14, "UR4" },
            { 13, "UR3" },
            { 12, "UR2" },
            { 11, "UR1" },
            { 21, "UL1" },
            { 22, "UL2" },
            { 23, "UL3" },
            { 24, "UL4" },
            { 25, "UL5" },
            { 26, "UL6" },
            { 27, "UL7" },
            { 28, "UL8" },
            { 38, "LL8" },
            { 37, "LL7" },
            { 36, "LL6" },
            { 35, "LL5" },
            { 34, "LL4" },
            { 33, "LL3" },
            { 32, "LL2" },
            { 31, "LL1" },
            { 41, "LR1" },
            { 42, "LR2" },
            { 43, "LR3" },
            { 44, "LR4" },
            { 45, "LR5" },
            { 46, "LR6" },
            { 47, "LR7" },
            { 48, "LR8" },

            { 55, "URE" },
            { 54, "URD" },
            { 53, "URC" },
            { 52, "URB" },
            { 51, "URA" },
            { 61, "ULA" },
            { 62, "ULB" },
            { 63, "ULC" },
            { 64, "ULD" },
            { 65, "ULE" },
            { 75, "LLE" },
            { 74, "LLD" },
            { 73, "LLC" },
            { 72, "LLB" },
            { 71, "LLA" },
            { 81, "LRA" },
            { 82, "LRB" },
            { 83, "LRC" },
            { 84, "LRD" },
            { 85, "LRE" },
        };

        /// <summary>
        /// Expects universal from 1 to 32; any other value throws IndexOutOfRangeException from the
        /// array access.
        /// </summary>
        public static int UniversalToFdi(int universal, bool permanent)
        {
            return permanent ? FdiPermanents[universal - 1] : FdiPrimariesPadded[universal - 1];
        }

        /// <summary>
        /// Numbers 1 to 32 are permanent teeth and 33 to 52 are primary teeth, so 33 gives 55 and
        /// 52 gives 85.
        /// </summary>
        public static int UniversalToFdi(int universal)
        {
            if (universal <= 32) return FdiPermanents[universal - 1];
            else return FdiPrimaries[universal - 33];
        }

        public static int FdiToUniversal(int fdi)
        {
            // Codes below 50 are searched in the permanent table and the rest in the padded table.
            // For example, 55 is found at index 3 and gives 4, the same position that
            // UniversalToFdi(4, false) reads.
            var universal = Array.IndexOf((fdi < 50) ? FdiPermanents : FdiPrimariesPadded, fdi);
            // A code that is in neither table keeps IndexOf's -1 rather than being incremented.
            if (universal != -1)
            {
                universal++;
            }
            return universal;
        }

        public static int UsaToFdi(string toothString)
        {
            // Searches by value, so "A" returns 55.
            var keyPair = UsaToothStrings.FirstOrDefault(entry => entry.Value == toothString);
            // A miss yields the default pair (0, null). No table key is 0, so matching the default
            // means the string was not found.
            if (keyPair.Equals(default(KeyValuePair<int, string>))) throw new ArgumentOutOfRangeException();
            return keyPair.Key;
        }

        /// <summary>
        /// "UNI" and "PAL" look up the dictionaries and throw KeyNotFoundException for an FDI code
        /// they lack.
        /// </summary>
        public static string GetToothString(int fdi, string toothNotation)
        {
            return toothNotation switch
            {
                "FDI" => fdi.ToString(CultureInfo.InvariantCulture),
                "UNI" => UsaToothStrings[fdi],
                "PAL" => PalmerToothStrings[fdi],
                _ => throw new Exception("Invalid tooth notation: " + toothNotation),
            };
        }

        public static int[] SanitizeToothNumbers(int[] toothNumbers)
        {
            // Keeps only codes present in either FDI table, preserving order and duplicates. A
            // null array throws ArgumentNullException from Where.
            return toothNumbers.Where(n => FdiPermanents.Contains(n) || FdiPrimaries.Contains(n)).ToArray();
        }
    }
}
