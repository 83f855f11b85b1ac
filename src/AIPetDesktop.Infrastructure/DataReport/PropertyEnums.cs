using System.ComponentModel;
using AIPetDesktop.Infrastructure.Extensions;

namespace AIPetDesktop.Infrastructure.DataReport
{
    /// <summary>
    /// Properties of the user's profile; the description is the key sent.
    /// </summary>
    public enum UserPropertyEnum
    {
        [Description("language")]
        Language,

        [Description("first_start_time")]
        FirstStartTime,
    }

    /// <summary>
    /// Properties sent with every later event; the description is the key sent.
    /// </summary>
    public enum PublicPropertyEnum
    {
        [Description("pet_display_mode")]
        PetDisplayMode,
    }

    public static class PropertyEnumHelper
    {
        public static string GetUserPropertyDescription(UserPropertyEnum userPropertyEnum)
        {
            return userPropertyEnum.GetCustomAttribute<DescriptionAttribute>()?.Description ?? userPropertyEnum.ToString();
        }
    }
}
