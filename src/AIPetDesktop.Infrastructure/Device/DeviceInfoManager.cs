using Microsoft.Win32;

namespace AIPetDesktop.Infrastructure.Device
{
    public static class DeviceInfoManager
    {
        private static string? _deviceId;

        /// <summary>
        /// A stable id of this machine: the Windows machine GUID, or where that is absent the
        /// OS's machine id, or else the machine name.
        /// </summary>
        public static string GetNativeDeviceId()
        {
            return _deviceId ??= ReadMachineGuid() ?? ReadMachineIdFile() ?? Environment.MachineName;
        }

        private static string? ReadMachineGuid()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }

        private static string? ReadMachineIdFile()
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                    {
                        return id;
                    }
                }
            }
            return null;
        }
    }
}
