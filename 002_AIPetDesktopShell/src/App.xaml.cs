using System.Windows;

namespace AIPetDesktop.Shell
{
    /// <summary>
    /// The start of the program.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e) => throw new NotImplementedException();
    }
}
