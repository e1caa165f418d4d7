using System;

namespace Rendario.Mail
{
    /// <summary>Checks arguments.</summary>
    public static class Checker
    {
        /// <summary>Throws an ArgumentNullException when the value is null.</summary>
        public static void CheckNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>Throws an ArgumentException when the condition is false.</summary>
        public static void Check(bool condition, string name)
        {
            if (!condition)
            {
                throw new ArgumentException("Invalid argument.", name);
            }
        }
    }
}
