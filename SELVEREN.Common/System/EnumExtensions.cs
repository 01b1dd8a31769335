using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System
{
    /// <summary>
    /// Placed in the System namespace so the extensions are visible wherever System is imported.
    /// </summary>
    public static class EnumExtensions
    {
        public static IEnumerable<T> GetValues<T>(this Enum enumValue)
        {
            IEnumerable<Enum> enums = enumValue.GetValues();
            // ToList materializes the values so that enumerating again does not repeat the casts.
            return enums.Select(item => (T)(object)item).ToList();
        }

        public static IEnumerable<T> GetValues<T>() where T : struct, IConvertible
        {
            // T must be an enum; any other struct fails the cast to Enum at run time.
            return ((Enum)(object)default(T)).GetValues<T>();
        }

        /// <summary>
        /// Get list of enums. Warning: this could be slow.
        /// </summary>
        /// <param name="enumeration">The enumeration.</param>
        /// <returns>The list of enumerations of type enum type.</returns>
        public static IEnumerable<Enum> GetValues(this Enum enumeration)
        {
            var returnValues = new List<Enum>();

            // An enum's public static fields are its named members, so aliases that share a value
            // each appear.
            foreach (FieldInfo fi in enumeration.GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                returnValues.Add((Enum)fi.GetValue(enumeration));
            }

            return returnValues;
        }
    }
}
