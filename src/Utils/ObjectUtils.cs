using System.Collections;
using System.Collections.Generic;
using System.Linq;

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

            // An exact List<T> is given as it is; an array or list whose items are all T (or null)
            // gives a List<T> of them. Other element types give null rather than a conversion.
            if (obj is List<T> list)
                return list;

            if (obj is IList items && items.Cast<object>().All(x => x is T || x == null && default(T) == null))
                return items.Cast<T>().ToList();

            return null;
        }
    }
}
