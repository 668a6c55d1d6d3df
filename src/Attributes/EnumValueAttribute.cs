using System;

namespace WellaVik.Attributes
{
    /// <summary>
    /// Gives an enum member its wire text (Value) and its label (Description). The converters
    /// write Value and accept either when reading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumValueAttribute : Attribute
    {
        public string Value { get; }

        public string Description { get; }

        public EnumValueAttribute(string value, string description)
        {
            Value = value;
            Description = description;
        }
    }
}
