/*
 * Reflection helpers that turn enum members into display text. A member's DescriptionAttribute
 * text is used when present, and its name otherwise. The list and flag helpers both build on that
 * single-member lookup.
 */
using System;
using System.Collections.Generic; //Dictionary
using System.ComponentModel; //DescriptionAttribute
using System.Linq;
using System.Reflection;

namespace TivaCUpdater.Utils
{
    public class EnumUtils
    {
        public static Dictionary<int, string> EnumNamedValues<T>() where T : System.Enum
        {
            var result = new Dictionary<int, string>();
            var values = Enum.GetValues(typeof(T));

            // Unboxing each value to int throws for enums whose underlying type is not int. Two
            // members with the same value make Add throw on the duplicate key.
            foreach (int item in values)
                result.Add(item, Enum.GetName(typeof(T), item));

            return result;
        }

        public static List<string> EnumDescriptions<T>() where T : System.Enum
        {
            var result = new List<string>();
            var values = Enum.GetValues(typeof(T));

            foreach (Enum item in values)
                result.Add(GetEnumDescription(item));

            return result;
        }

        public static string GetEnumDescription(System.Enum value)
        {
            // GetMember looks up the member by its name. A combined flag value or an undefined
            // number has no such member, so the null chain falls back to ToString().
            string enumDescription = value.GetType().GetMember(value.ToString()).FirstOrDefault()?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            if (enumDescription == null)
                enumDescription = value.ToString();

            return enumDescription;
        }

        public static string GetFlaggedEnumDescription(System.Enum value)
        {
            string enumDescription = string.Empty;
            foreach (Enum e in Enum.GetValues(value.GetType()))
            {
                // HasFlag is true for a zero-valued member whatever the value. With None=0, Read=1
                // and Write=2, the value Read|Write gives "None, Read, Write".
                if (value.HasFlag(e))
                {
                    if (enumDescription != string.Empty)
                        enumDescription += ", ";
                    
                    enumDescription += GetEnumDescription(e);
                }
            }
            return enumDescription;
        }
    }
}
