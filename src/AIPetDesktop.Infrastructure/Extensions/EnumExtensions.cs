using System.Reflection;

namespace AIPetDesktop.Infrastructure.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The attribute of type T on the enum member, or null when it has none.
        /// </summary>
        public static T? GetCustomAttribute<T>(this Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
        }
    }
}
