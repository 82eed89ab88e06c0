/*
 * Writes known values into the registry keys DeviceInfo reads, then checks the info dictionary. It
 * also checks that the device identifier is 64 lowercase hex characters, stays stable for the same
 * registry state and changes with the CPU name.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Launcher
{
    public class DeviceInfoTests
    {
        [Fact]
        public void DeviceInfoReadsHardwareFromRegistry()
        {
            // Writing under the local machine hive normally needs administrator rights, so the
            // test depends on running with them.
            using (RegistryKey bios = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            using (RegistryKey cpu = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                bios.SetValue("BaseBoardManufacturer", "Test Boards Inc.");
                bios.SetValue("BaseBoardProduct", "TB-42");
                cpu.SetValue("ProcessorNameString", "Test CPU 1");

                var info = DeviceInfo.GetDeviceInfo("5");
                var bounds = Screen.PrimaryScreen.Bounds;

                // deviceType is the motherboard string: manufacturer, a space, then product.
                Assert.Equal("Test Boards Inc. TB-42", info["deviceType"]);
                Assert.Equal("5", info["appVersion"]);
                Assert.Equal("windows", info["platform"]);
                Assert.Equal(bounds.Width + "x" + bounds.Height, info["screenResolution"]);
                Assert.Matches("^[0-9a-f]{64}$", info["deviceIdentifier"]);
                // With the registry unchanged, a second call gives the same identifier.
                Assert.Equal(info["deviceIdentifier"], DeviceInfo.GetDeviceIdentifier());

                cpu.SetValue("ProcessorNameString", "Test CPU 2");
                // Changing only the CPU name changes the identifier, so the CPU name is part of
                // what it is derived from.
                Assert.NotEqual(info["deviceIdentifier"], DeviceInfo.GetDeviceIdentifier());

                bios.DeleteValue("BaseBoardProduct");
                // With the product value deleted, the separating space still remains.
                Assert.Equal("Test Boards Inc. ", DeviceInfo.GetDeviceInfo("5")["deviceType"]);
            }
        }
    }
}
