/*
 * Finds an enumeration member by name without regard to case, and lists member names, both by
 * reading the type's public fields through reflection instead of using the Enum class.
 */
using System.Linq;
using System.Reflection;
using System;
using System.Collections.Generic;

namespace Symbol.Extensions.Compatibility.System
{
          public class EnumHelper
        {
            /// <summary>
            /// Both names are upper-cased before comparing, so "red" matches a member named Red. If
            /// nothing matches, the loop ends and default(T) is returned instead of an error. A
            /// null enumName throws on ToUpper.
            /// </summary>
            public static T StringToEnum<T>(Type enumType, string enumName)
            {
                string searchTerm = enumName.ToUpper();
                T retVal = default(T);

                List<FieldInfo> fields = enumType.GetFields().ToList();
                foreach (FieldInfo field in fields)
                {
                    if (searchTerm == field.Name.ToUpper())
                    {
                        retVal = (T)field.GetValue(enumType);
                        break;
                    }
                }

                return retVal;
            }

            public static string[] GetNames(Type enumType)
            {
                if (enumType == null)
                    throw new ArgumentNullException("enumType");
                if (!enumType.IsEnum)
                    throw new ArgumentException("enumType must be an enumerated type", "enumType");

                FieldInfo[] fields = enumType.GetFields();

                // field not used in enumeration
                string[] retVal = new string[fields.Length - 1];

                // Starting at index one skips the first field. An enumeration with three members
                // therefore gives four fields and a three-element array.
                for (int i = 1; i < fields.Length; i++)
                {
                    retVal[i - 1] = fields[i].Name;
                }

                return retVal;
            }
        }
    }
