namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// The signed-in user's state.
    /// </summary>
    public class UserState
    {
        public static bool IsLogin { get; set; }

        public static string Token
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public static string ModelInfo { get; set; }

        public static string Language
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public static object StatusInfo => throw new NotImplementedException();

        public static void ClearUserData() => throw new NotImplementedException();
    }
}
