namespace AIPetDesktop.Domain.Const
{
    /// <summary>
    /// Product settings shipped with the program (appsettings.json).
    /// </summary>
    public static class ProductConfig
    {
        public static string BusinessLine => throw new NotImplementedException();
    }
}
