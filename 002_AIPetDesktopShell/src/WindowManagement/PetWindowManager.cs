using System.Windows;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// The pet's window and its mode: desktop pet or suspended ball.
    /// </summary>
    public class PetWindowManager
    {
        /// <summary>True in suspended-ball mode.</summary>
        public bool GetCurrentMode() => throw new NotImplementedException();

        public string GetCurrentModeName() => throw new NotImplementedException();

        public Window? GetPetWindow() => throw new NotImplementedException();

        public bool PetWindowVisibleSwitch(Window window, bool visible) => throw new NotImplementedException();

        public bool SetSuspendedBallMode(bool suspended) => throw new NotImplementedException();
    }
}
