/*
 * Derives a per-machine identifier by joining the processor ID, baseboard serial number, the first
 * active network adapter's MAC address and the Windows MachineGuid, then hashing the joined text
 * with SHA-256 into lowercase hex. The result is computed once per process and cached in a static
 * field behind a lock. Each hardware probe returns an empty string on failure, so a missing part
 * just drops out of the input.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace SpeakWise.Services
{
    public static class DeviceFingerprintService
    {
        /// <summary>
        /// Null until the first computation; once set it is never cleared.
        /// </summary>
        private static string? _cachedFingerprint;
        private static readonly object _lock = new object();

        public static string GetFingerprint()
        {
            // Double-checked: the unlocked read serves the cached case, and the second check
            // inside the lock stops two first callers from both computing.
            if (_cachedFingerprint != null)
                return _cachedFingerprint;

            lock (_lock)
            {
                if (_cachedFingerprint != null)
                    return _cachedFingerprint;

                try
                {
                    // Components are appended with no separator between them.
                    var components = new StringBuilder();
                    
                    components.Append(GetCpuId());
                    
                    components.Append(GetMotherboardId());
                    
                    components.Append(GetMacAddress());
                    
                    components.Append(GetMachineGuid());
                    
                    _cachedFingerprint = ComputeSha256Hash(components.ToString());
                    
                    return _cachedFingerprint;
                }
                catch (Exception)
                {
                    // Reached only if building or hashing throws, since each probe catches its own
                    // errors; hashes machine and user name instead.
                    _cachedFingerprint = ComputeSha256Hash(Environment.MachineName + "-" + Environment.UserName);
                    return _cachedFingerprint;
                }
            }
        }

        public static string GetShortFingerprint()
        {
            var fp = GetFingerprint();
            
            // SHA-256 hex is always 64 characters, so this returns the first 16.
            return fp.Length > 16 ? fp.Substring(0, 16) : fp;
        }

        private static string GetCpuId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (var obj in searcher.Get())
                {
                    // Returns the first processor's ID; later rows are ignored.
                    return obj["ProcessorId"]?.ToString() ?? "";
                }
            }
            catch { }
            return "";
        }

        private static string GetMotherboardId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (var obj in searcher.Get())
                {
                    return obj["SerialNumber"]?.ToString() ?? "";
                }
            }
            catch { }
            return "";
        }

        private static string GetMacAddress()
        {
            try
            {
                // Takes the first adapter that is up and is neither loopback nor tunnel, so the
                // value can differ between runs if adapters change state.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up 
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
                return nic?.GetPhysicalAddress().ToString() ?? "";
            }
            catch { }
            return "";
        }

        private static string GetMachineGuid()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, giving 64 characters for the 32-byte hash.
        /// </summary>
        private static string ComputeSha256Hash(string input)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            var builder = new StringBuilder();
            foreach (var b in bytes)
            {
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
