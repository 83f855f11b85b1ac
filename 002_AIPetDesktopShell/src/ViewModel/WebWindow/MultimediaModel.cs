namespace AIPetDesktop.Shell.ViewModel.WebWindow
{
    /// <summary>
    /// What the multimedia window shows, as the page sends it.
    /// </summary>
    public class MultimediaModel
    {
    }
}
