/*
 * Lists an enum's values with display texts taken from DescriptionAttribute, and finds a value by
 * that text.
 */
using System.Reflection;
using System.Collections.Generic;

namespace pelterel
{
    public static class XEnum
    {
        public static List<KeyValuePair<TEnum, string>> GetDescriptions<TEnum>() {
            List<KeyValuePair<TEnum, string>> result = new List<KeyValuePair<TEnum, string>>();
            TEnum enumValue;
            string description;
            foreach (FieldInfo field in typeof(TEnum).GetFields()) {
                // GetFields also returns the enum's instance field value__, which holds the
                // underlying value and is not a member, so it is skipped.
                if (field.Name != "value__") {
                    enumValue = (TEnum)field.GetValue(null);

                    description = null;
                    object[] o = field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                    // A Description is used only when exactly one is present; otherwise the member
                    // name from ToString becomes the text.
                    if (o != null && o.Length == 1) {
                        description = ((System.ComponentModel.DescriptionAttribute)o[0]).Description;
                    }

                    result.Add(new KeyValuePair<TEnum, string>(enumValue, ((description == null) ? enumValue.ToString() : description)));
                }
            }

            return result;
        }

        public static TEnum GetValueByDescription<TEnum>(string description) {
            TEnum result;

            List<KeyValuePair<TEnum, string>> all = GetDescriptions<TEnum>();
            // Matching is exact and case-sensitive. When nothing matches, Find returns a default
            // pair, so the result is default(TEnum), the zero value.
            KeyValuePair<TEnum, string> value = all.Find(delegate(KeyValuePair<TEnum, string> it) { return (it.Value == description); });

            result = value.Key;

            return result;
        }
    }
}
