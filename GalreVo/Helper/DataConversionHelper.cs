/*
 * Turns enums into lookup tables of integer value to description, and turns stored numeric unit
 * codes into short unit labels. GetAll reads each enum member's DescriptionAttribute through
 * reflection. The two unit methods parse a string code and map it with a switch. Any input they
 * cannot parse or map gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace GalreVo.Helper
{
    public static class DataConversionHelper
    {
        /// <summary>
        /// Members without a DescriptionAttribute are left out, so the map can hold fewer entries
        /// than the enum has members. For example, an enum with values 0 and 1 where only 1 has a
        /// description yields a map with the single key 1.
        /// </summary>
        public static IDictionary<int, string> GetAll<TEnum>() where TEnum : struct
        {
            var enumType = typeof(TEnum);

            // Can't use generic type constraints on value types, so have to do check like this
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("Enumeration type is expected.");
            }

            var dictionary = new Dictionary<int, string>();

            // Each boxed value is unboxed to int, so the enum's underlying type must be int.
            foreach (int value in Enum.GetValues(enumType))
            {
                var name = Enum.GetName(enumType, value);
                // The name is resolved back to its MemberInfo because attributes live on the
                // member, not on the value.
                var member = enumType.GetMember(name).FirstOrDefault();
                if (member == null)
                {
                    throw new ArgumentException("Enumeration description is not valid.");
                }
                var descriptionAttribute = member.GetCustomAttribute<DescriptionAttribute>();
                if (descriptionAttribute != null)
                {
                    dictionary.Add(value, descriptionAttribute.Description);
                }
            }

            return dictionary;
        }
        
        /// <summary>
        /// Only codes 0 to 7 are mapped. For example, "2" gives "gal", while "9", "abc", null and
        /// "" all give an empty string.
        /// </summary>
        internal static string GetVolumeBaseUnit(string value)
        {
            string volumeBaseUnit = string.Empty;
            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int volumeBase))
            {
                switch (volumeBase)
                {
                    case 0: volumeBaseUnit = "pl"; break;
                    case 1: volumeBaseUnit = "oz"; break;
                    case 2: volumeBaseUnit = "gal"; break;
                    case 3: volumeBaseUnit = "bbl"; break;
                    case 4: volumeBaseUnit = "cc"; break;
                    case 5: volumeBaseUnit = "CM"; break;
                    case 6: volumeBaseUnit = "mL"; break;
                    case 7: volumeBaseUnit = "lt"; break;
                    default: volumeBaseUnit = ""; break;
                }
            }
            return volumeBaseUnit;
        }
        
        /// <summary>
        /// The same pattern is used for time, with codes 0 to 3. For example, "1" gives "min", and
        /// anything else gives an empty string.
        /// </summary>
        internal static string GetTimeBaseUnit(string value)
        {
            string timeBaseUnit = string.Empty;
            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int timeBase))
            {
                switch (timeBase)
                {
                    case 0: timeBaseUnit = "s"; break;
                    case 1: timeBaseUnit = "min"; break;
                    case 2: timeBaseUnit = "hr"; break;
                    case 3: timeBaseUnit = "dy"; break;
                    default: timeBaseUnit = ""; break;
                }
            }
            
            return timeBaseUnit;
        }
    }
}
