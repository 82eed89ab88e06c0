/*
 * Reads the motherboard and CPU names from the local machine registry, giving an empty string for
 * any missing key or value.
 */
using Microsoft.Win32;

namespace Launcher
{
    public static partial class DeviceInfo
    {
        private static string GetMotherboardInfo()
        {
            string manufacturer = ReadMachineValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer");
            string product = ReadMachineValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");

            // A missing part leaves its side empty: manufacturer "A" with no product gives "A "
            // with a trailing space.
            return manufacturer + " " + product;
        }

        private static string GetCpuName()
        {
            // Only the key of the first processor, index 0, is read.
            return ReadMachineValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        }

        private static string ReadMachineValue(string keyPath, string valueName)
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // A missing key, or a missing value under it, both end as "" rather than null.
                return key?.GetValue(valueName)?.ToString() ?? "";
            }
        }
    }
}
