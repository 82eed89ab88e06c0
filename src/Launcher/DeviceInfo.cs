/*
 * Builds a dictionary that describes the machine under fixed key names, and derives a stable hex
 * identifier by hashing network, motherboard and CPU strings. GetDeviceInfo calls
 * GetDeviceIdentifier, which combines GetMacAddress with the results of GetMotherboardInfo and
 * GetCpuName. No state is kept between calls, so each call reads the hardware again.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Windows.Forms;

namespace Launcher
{
    public static partial class DeviceInfo
    {

        public static Dictionary<string, string> GetDeviceInfo(string appVersion)
        {
            var screen = Screen.AllScreens.FirstOrDefault();
            // Fallback used when no screen is reported; only the first entry of Screen.AllScreens
            // is measured, giving for example 2560x1440.
            string resolution = "1920x1080";

            if(screen != null)
            {
                resolution = screen.Bounds.Width + "x" + screen.Bounds.Height;
            }

            return new Dictionary<string, string>
            {
                { "deviceIdentifier", GetDeviceIdentifier() },
                { "browser", "none" },
                { "screenResolution", resolution },
                { "platform", "windows" },
                { "appVersion", appVersion },
                { "deviceOs", Environment.OSVersion.VersionString },
                { "deviceType", GetMotherboardInfo() },
            };
        }

        public static string GetDeviceIdentifier()
        {
            string macAddress = GetMacAddress();
            string motherboardInfo = GetMotherboardInfo();
            string cpuName = GetCpuName();

            // The pipe separators keep the three fields apart before hashing. The 32-byte SHA-256
            // digest becomes 64 lowercase hex characters, so the identifier changes whenever any
            // of the three inputs changes.
            string combinedData = $"{macAddress}|{motherboardInfo}|{cpuName}";

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedData));
                var sb = new StringBuilder();
                foreach (var b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string GetMacAddress()
        {
            // Only non-loopback interfaces that are up are used. Their addresses are joined
            // without separators in enumeration order, so connecting or disconnecting an adapter
            // changes the result; with no such interface, the empty string is returned.
            var macAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString());

            return string.Join("", macAddresses);
        }
    }
}
