namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Captures the current game for a scene markup and saves it on confirmation.
    /// </summary>
    public class GameMarkupController
    {
        public void OnPreviewMarkup(bool? isConfirmed = null) => throw new NotImplementedException();

        public void OnCancelMarkup() => throw new NotImplementedException();
    }
}
