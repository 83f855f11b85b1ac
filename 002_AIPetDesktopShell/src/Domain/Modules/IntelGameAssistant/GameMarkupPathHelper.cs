namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    public static class GameMarkupPathHelper
    {
        /// <summary>The address under which the pages load a stored markup image.</summary>
        public static string GetGameMarkupImageWebResource(string path) => throw new NotImplementedException();
    }
}
