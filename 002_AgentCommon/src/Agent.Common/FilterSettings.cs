/*
 * Holds per-device image filter choices and the ini key names under which SettingsUtility stores
 * them, in a section named by the device name plus "Filter". The field initializers are the values
 * kept for keys missing from an existing section; device presets replace some of them only when
 * the section is absent.
 */
namespace Agent.Common
{
    public sealed class FilterSettings
    {
        public const string SectionSuffix = "Filter";
        public const string GammaKey = "ApplyGamma";
        public const string GammaAmountKey = "GammaAmount";
        public const string PreMedianKey = "ApplyPreMedian";
        public const string PreMedianRadiusKey = "PreMedianRadius";
        public const string UnsharpMaskKey = "ApplyUnsharpMask";
        public const string UnsharpMaskRadiusKey = "UnsharpMaskRadius";
        public const string UnsharpMaskAmountKey = "UnsharpMaskAmount";
        public const string PostMedianKey = "ApplyPostMedian";
        public const string PostMedianRadiusKey = "PostMedianRadius";

        public bool ApplyGamma;
        public int GammaAmount = 100;

        public bool ApplyPreMedian;
        public int PreMedianRadius = 3;

        public bool ApplyUnsharpMask;
        public int UnsharpMaskRadius = 15;
        public int UnsharpMaskAmount = 20;

        public bool ApplyPostMedian;
        public int PostMedianRadius = 3;
    }
}
