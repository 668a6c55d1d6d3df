using System.Collections.Generic;

namespace WellaVik.Utils
{
    public static class ObjectUtils
    {
        public static bool? ToBool(object obj)
        {
            if (obj == null)
                return null;

            // Parses the object's string form, so "True", "false" and a boxed bool all convert.
            // Anything else gives null.
            if (bool.TryParse(obj.ToString(), out var result))
                return result;

            return null;
        }

        public static string ToString(object obj)
        {
            return obj?.ToString();
        }

        public static List<T> ToList<T>(object obj)
        {
            if (obj == null)
                return null;

            // Only an exact List<T> matches. Other list types or element types give null rather
            // than a conversion.
            if (obj is List<T> list)
                return list;

            return null;
        }
    }
}
