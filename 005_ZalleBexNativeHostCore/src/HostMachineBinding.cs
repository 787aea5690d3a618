/*
 * Identifies the current machine for device-bound licences and runtime passes: a device id scoped
 * to the product and variant (or to every product for universal bindings) and a fingerprint of the
 * machine itself. Both are lowercase SHA-256 hex of stable machine facts.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalleBex.Native.HostCore
{
    internal sealed class HostMachineBinding
    {
        private HostMachineBinding(string deviceId, string fingerprint)
        {
            DeviceId = deviceId;
            Fingerprint = fingerprint;
        }

        public string DeviceId { get; }

        public string Fingerprint { get; }

        public static HostMachineBinding Create(string productId, string variantId)
        {
            return CreateScoped((productId ?? string.Empty).Trim() + "|" + (variantId ?? string.Empty).Trim());
        }

        public static HostMachineBinding CreateUniversal()
        {
            return CreateScoped("universal");
        }

        private static HostMachineBinding CreateScoped(string scope)
        {
            string machine = Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount;
            return new HostMachineBinding(
                Sha256Hex("zallebex-device|" + scope + "|" + machine),
                Sha256Hex("zallebex-machine|" + machine));
        }

        private static string Sha256Hex(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
