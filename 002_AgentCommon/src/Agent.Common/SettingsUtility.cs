/*
 * Maps settings between IniData and code in two styles. ReadPropertyValue and WritePropertyValue
 * use reflection: a property's SettingSection attribute names the ini section and the property
 * name is the key. An optional SettingDefault gives fallback text, and a TypeConverter turns text
 * to and from the property type in invariant culture. The other pairs store per-device values
 * keyed by the trimmed device name, either as a key in the "Jpeg Compression" and "Alternate
 * Button Workflow" sections or as a section prefix for filter settings. Reads that find nothing
 * fall back to built-in defaults, and writes create any missing section and key before setting the
 * value.
 */
using IniParser.Model;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Agent.Common
{
    public static class SettingsUtility
    {
        private const string JpegSection = "Jpeg Compression";
        private const string AlternateSection = "Alternate Button Workflow";

        // Reads the value of a property marked with section and default attributes from a generic ini file.
        public static object ReadPropertyValue(IniData iniData, string propertyName, Type parentType)
        {
            // parentType must declare a public property with this name; its type's converter does
            // all text conversion below.
            PropertyInfo prop = parentType.GetProperty(propertyName);

            TypeConverter converter = TypeDescriptor.GetConverter(prop.PropertyType);
            if (converter == null)
            {
                throw new Exception("A TypeConverter does not exist for this property type.");
            }

            string section = null;
            string defaultValue = string.Empty;

            // If no SettingDefault is present, the fallback text stays empty.
            foreach (var attribute in prop.GetCustomAttributes(false))
            {
                if (attribute is SettingSectionAttribute)
                {
                    section = ((SettingSectionAttribute)attribute).Section;
                }
                else if (attribute is SettingDefaultAttribute)
                {
                    defaultValue = ((SettingDefaultAttribute)attribute).Value;
                }
            }

            if (string.IsNullOrEmpty(section))
            {
                throw new Exception("The property does not have a settings section defined.");
            }
            
            // Reading has a side effect: a missing section or key is added with the default text.
            // Saving the IniData afterwards therefore writes every setting that was read into the
            // file.
            if (!iniData.Sections.ContainsSection(section))
            {
                iniData.Sections.AddSection(section);
            }
            
            if (!iniData.Sections[section].ContainsKey(propertyName))
            {
                iniData.Sections[section].AddKey(propertyName, defaultValue);
            }

            string data = iniData[section][propertyName];
            object value;

            // Stored text that the converter rejects falls back to the default. For example, a
            // bool property with default "False" and stored text "maybe" returns false. If the
            // default is also unconvertible, the exception from that second conversion escapes the
            // method.
            try
            {
                value = converter.ConvertFromInvariantString(data);
            }
            catch (Exception)
            {
                value = converter.ConvertFromInvariantString(defaultValue);
            }

            // A null result is rejected rather than returned, so callers can cast or unbox the
            // value without a null check.
            if (value == null)
            {
                throw new Exception("Could not read preference value. Possible invalid default value.");
            }

            return value;
        }

        // Writes the value of a property marked with a section attribute to a generic ini file.
        public static void WritePropertyValue(IniData iniData, string propertyName, Type parentType, object value)
        {
            // Conversion happens before the section lookup, so a value the converter can't
            // represent throws before the IniData is touched. Unlike reading, SettingDefault is
            // ignored here, and a new key is created empty and then overwritten.
            PropertyInfo prop = parentType.GetProperty(propertyName);

            TypeConverter converter = TypeDescriptor.GetConverter(prop.PropertyType);
            if (converter == null)
            {
                throw new Exception("A TypeConverter does not exist for this property type.");
            }

            string data = converter.ConvertToInvariantString(value);
            string section = null;

            foreach (var attribute in prop.GetCustomAttributes(false))
            {
                if (attribute is SettingSectionAttribute)
                {
                    section = ((SettingSectionAttribute)attribute).Section;
                }
            }

            if (string.IsNullOrEmpty(section))
            {
                throw new Exception("The property does not have a settings section defined.");
            }

            if (!iniData.Sections.ContainsSection(section))
            {
                iniData.Sections.AddSection(section);
            }

            if (!iniData.Sections[section].ContainsKey(propertyName))
            {
                iniData.Sections[section].AddKey(propertyName);
            }

            iniData[section][propertyName] = data;
        }

        // Reads the jpeg setting for the specified device from the supplied ini file.
        public static bool ReadJpegSetting(IniData iniData, string deviceName)
        {
            // Compression defaults to on when the section or the device key is absent. bool.Parse
            // accepts only "True" or "False" text, in any case, and throws FormatException on
            // anything else; bool.ToString in the writer produces one of these two.
            bool jpegCompression = true;
            // Trimming here and in WriteJpegSetting makes " Sensor " and "Sensor" address the same
            // key.
            deviceName = deviceName.Trim();

            if (iniData.Sections.ContainsSection(JpegSection) && iniData[JpegSection].ContainsKey(deviceName))
            {
                jpegCompression = bool.Parse(iniData[JpegSection][deviceName]);
            }

            return jpegCompression;
        }

        // Writes the specified jpeg setting to an ini file for the specified device.
        public static void WriteJpegSetting(IniData iniData, string deviceName, bool useJpegCompression)
        {
            deviceName = deviceName.Trim();

            if (!iniData.Sections.ContainsSection(JpegSection))
            {
                iniData.Sections.AddSection(JpegSection);
            }

            if (!iniData[JpegSection].ContainsKey(deviceName))
            {
                iniData[JpegSection].AddKey(deviceName);
            }

            iniData[JpegSection][deviceName] = useJpegCompression.ToString();
        }

        // Reads the alternate button setting for the specified device from the supplied ini file.
        public static bool ReadAlternateSetting(IniData iniData, string deviceName, bool useStillPinForGeneric)
        {
            // The default is chosen from the name as passed in, before the trim below.
            // GenericIntraoralCamera gets the alternate workflow only when useStillPinForGeneric
            // is true, GalneZoHD1 always gets it, and any other name starts as false. A stored key
            // for the trimmed name overrides this.
            bool alternate = (deviceName == "GenericIntraoralCamera" && useStillPinForGeneric) || 
                                           deviceName == "GalneZoHD1";
            deviceName = deviceName.Trim();

            if (iniData.Sections.ContainsSection(AlternateSection) && iniData[AlternateSection].ContainsKey(deviceName))
            {
                alternate = bool.Parse(iniData[AlternateSection][deviceName]);
            }

            return alternate;
        }

        // Writes the specified alternate button setting to an ini file for the specified device.
        public static void WriteAlternateSetting(IniData iniData, string deviceName, bool useAlternateButton)
        {
            deviceName = deviceName.Trim();

            if (!iniData.Sections.ContainsSection(AlternateSection))
            {
                iniData.Sections.AddSection(AlternateSection);
            }

            if (!iniData[AlternateSection].ContainsKey(deviceName))
            {
                iniData[AlternateSection].AddKey(deviceName);
            }

            iniData[AlternateSection][deviceName] = useAlternateButton.ToString();
        }

        /// <summary>
        /// Two separate fallbacks apply. When the "&lt;name&gt;Filter" section exists, each key
        /// present overrides its FilterSettings initializer and each missing key keeps that
        /// initializer. For example, a HamamatsuFilter section holding only ApplyGamma=True yields
        /// gamma 100 with the unsharp mask off at radius 15. The device presets below apply only
        /// when the section is absent entirely. Any key whose text bool.Parse or int.Parse rejects
        /// throws.
        /// </summary>
        public static FilterSettings ReadFilterSettings(IniData iniData, string deviceName)
        {
            var filterSettings = new FilterSettings();
            deviceName = deviceName.Trim();

            var section = deviceName + FilterSettings.SectionSuffix;
            if (iniData.Sections.ContainsSection(section))
            {
                if (iniData[section].ContainsKey(FilterSettings.GammaKey))
                {
                    filterSettings.ApplyGamma = bool.Parse(iniData[section][FilterSettings.GammaKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.GammaAmountKey))
                {
                    filterSettings.GammaAmount = int.Parse(iniData[section][FilterSettings.GammaAmountKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.PreMedianKey))
                {
                    filterSettings.ApplyPreMedian = bool.Parse(iniData[section][FilterSettings.PreMedianKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.PreMedianRadiusKey))
                {
                    filterSettings.PreMedianRadius = int.Parse(iniData[section][FilterSettings.PreMedianRadiusKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.UnsharpMaskKey))
                {
                    filterSettings.ApplyUnsharpMask = bool.Parse(iniData[section][FilterSettings.UnsharpMaskKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.UnsharpMaskRadiusKey))
                {
                    filterSettings.UnsharpMaskRadius = int.Parse(iniData[section][FilterSettings.UnsharpMaskRadiusKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.UnsharpMaskAmountKey))
                {
                    filterSettings.UnsharpMaskAmount = int.Parse(iniData[section][FilterSettings.UnsharpMaskAmountKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.PostMedianKey))
                {
                    filterSettings.ApplyPostMedian = bool.Parse(iniData[section][FilterSettings.PostMedianKey]);
                }

                if (iniData[section].ContainsKey(FilterSettings.PostMedianRadiusKey))
                {
                    filterSettings.PostMedianRadius = int.Parse(iniData[section][FilterSettings.PostMedianRadiusKey]);
                }
            }
            else
            {
                // Presets: iRayPluto gets gamma 80 and a pre-median radius of 4. Hamamatsu and
                // E2VIntraoral get an unsharp mask of radius 20 (amount stays 20) and a
                // post-median radius of 4. Every other name keeps all four filters off.
                if (deviceName == "iRayPluto")
                {
                    filterSettings.ApplyGamma = true;
                    filterSettings.GammaAmount = 80;
                    filterSettings.ApplyPreMedian = true;
                    filterSettings.PreMedianRadius = 4;
                }
                else if (deviceName == "Hamamatsu" || deviceName == "E2VIntraoral")
                {
                    filterSettings.ApplyUnsharpMask = true;
                    filterSettings.UnsharpMaskRadius = 20;
                    filterSettings.ApplyPostMedian = true;
                    filterSettings.PostMedianRadius = 4;
                }
            }

            return filterSettings;
        }

        /// <summary>
        /// All nine keys are written every time. Once this runs for a device, ReadFilterSettings
        /// finds the section, and the presets no longer apply to that device. Booleans are stored
        /// as bool.ToString gives them, "True" or "False", which bool.Parse reads back.
        /// </summary>
        public static void WriteFilterSettings(IniData iniData, string deviceName, FilterSettings filterSettings)
        {
            deviceName = deviceName.Trim();

            var section = deviceName + FilterSettings.SectionSuffix;
            if (!iniData.Sections.ContainsSection(section))
            {
                iniData.Sections.AddSection(section);
            }

            if (!iniData[section].ContainsKey(FilterSettings.GammaKey))
            {
                iniData[section].AddKey(FilterSettings.GammaKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.GammaAmountKey))
            {
                iniData[section].AddKey(FilterSettings.GammaAmountKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.PreMedianKey))
            {
                iniData[section].AddKey(FilterSettings.PreMedianKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.PreMedianRadiusKey))
            {
                iniData[section].AddKey(FilterSettings.PreMedianRadiusKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.UnsharpMaskKey))
            {
                iniData[section].AddKey(FilterSettings.UnsharpMaskKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.UnsharpMaskRadiusKey))
            {
                iniData[section].AddKey(FilterSettings.UnsharpMaskRadiusKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.UnsharpMaskAmountKey))
            {
                iniData[section].AddKey(FilterSettings.UnsharpMaskAmountKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.PostMedianKey))
            {
                iniData[section].AddKey(FilterSettings.PostMedianKey);
            }

            if (!iniData[section].ContainsKey(FilterSettings.PostMedianRadiusKey))
            {
                iniData[section].AddKey(FilterSettings.PostMedianRadiusKey);
            }

            iniData[section][FilterSettings.GammaKey] = filterSettings.ApplyGamma.ToString();
            iniData[section][FilterSettings.GammaAmountKey] = filterSettings.GammaAmount.ToString(CultureInfo.InvariantCulture);
            iniData[section][FilterSettings.PreMedianKey] = filterSettings.ApplyPreMedian.ToString();
            iniData[section][FilterSettings.PreMedianRadiusKey] = filterSettings.PreMedianRadius.ToString(CultureInfo.InvariantCulture);
            iniData[section][FilterSettings.UnsharpMaskKey] = filterSettings.ApplyUnsharpMask.ToString(CultureInfo.InvariantCulture);
            iniData[section][FilterSettings.UnsharpMaskRadiusKey] = filterSettings.UnsharpMaskRadius.ToString(CultureInfo.InvariantCulture);
            iniData[section][FilterSettings.UnsharpMaskAmountKey] = filterSettings.UnsharpMaskAmount.ToString(CultureInfo.InvariantCulture);
            iniData[section][FilterSettings.PostMedianKey] = filterSettings.ApplyPostMedian.ToString();
            iniData[section][FilterSettings.PostMedianRadiusKey] = filterSettings.PostMedianRadius.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Names the ini section used for the marked property by ReadPropertyValue and
    /// WritePropertyValue; a property without it makes both throw.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingSectionAttribute : Attribute
    {
        public SettingSectionAttribute(string section)
        {
            Section = section;
        }
        public string Section { get; }
    }

    /// <summary>
    /// Text form of the fallback value. ReadPropertyValue stores it for a missing key and converts
    /// it when the stored text fails conversion, so text the property's TypeConverter can't convert
    /// makes that read throw.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingDefaultAttribute : Attribute
    {
        public SettingDefaultAttribute(string value)
        {
            Value = value;
        }
        public string Value { get; }
    }
}
