using System.Globalization;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Extension methods for formatting text and for setting public properties by name.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// string.Format with the invariant culture.
        /// </summary>
        public static string FormatText(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// True when the object's type has a public instance property with this name.
        /// </summary>
        public static bool HasProperty(this object value, string propertyName)
        {
            return value.GetType().GetProperty(propertyName) != null;
        }

        /// <summary>
        /// Sets the public instance property with this name.
        /// </summary>
        public static void SetPropertyValue(this object value, string propertyName, object propertyValue)
        {
            value.GetType().GetProperty(propertyName).SetValue(value, propertyValue, null);
        }
    }
}
