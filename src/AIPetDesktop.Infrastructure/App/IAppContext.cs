namespace AIPetDesktop.Infrastructure.App
{
    /// <summary>
    /// What the library reads of the program that uses it. The program's own context type
    /// implements these statically and is handed in as a type argument, e.g.
    /// SensorsDataReporter&lt;AppContext&gt;.
    /// </summary>
    public interface IAppContext
    {
        /// <summary>
        /// Address the analytics records are posted to; empty means nothing is sent.
        /// </summary>
        static abstract string SensorsServerUrl { get; }

        static abstract string AppVersion { get; }

        /// <summary>
        /// Product channel the build was made for.
        /// </summary>
        static abstract string AppChannel { get; }
    }
}
