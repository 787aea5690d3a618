/*
 * Identifies this machine for licence requests and for the local licence caches. DeviceId and
 * Fingerprint come from the host's HostMachineBinding (the same source file is compiled into the
 * Shell), so a ticket requested here names the device that TrainerHost checks. LocalBindingHash
 * and the DPAPI entropy also mix in a random salt kept in the binding's folder, so caches copied
 * from another installation do not match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalleBex.Native.HostCore;

namespace ZalleBex.Shell.Desktop.Licensing;

internal sealed class DesktopMachineBinding
{
    private const string SaltFileName = "machine-binding.salt";

    private DesktopMachineBinding(HostMachineBinding binding, string storageRoot)
    {
        DeviceId = binding.DeviceId;
        Fingerprint = binding.Fingerprint;
        LocalBindingHash = Sha256Hex("zallebex-local-binding|" + DeviceId + "|" + Fingerprint + "|" + ReadOrCreateSalt(storageRoot));
    }

    public string DeviceId { get; }

    public string Fingerprint { get; }

    public string LocalBindingHash { get; }

    /// <summary>
    /// Same formula as the host's HashDevice: the ticket's deviceIdHash for this binding.
    /// </summary>
    public string DeviceIdHash => Sha256Hex(DeviceId.Trim() + "::" + Fingerprint.Trim());

    public static DesktopMachineBinding Create(string productId, string variantId, string storageRoot)
    {
        return new DesktopMachineBinding(HostMachineBinding.Create(productId, variantId), storageRoot);
    }

    public static DesktopMachineBinding CreateUniversal(string storageRoot)
    {
        return new DesktopMachineBinding(HostMachineBinding.CreateUniversal(), storageRoot);
    }

    public byte[] CreateEntropy()
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes("ZalleBex.Desktop.LicenseEntropy.v1|" + LocalBindingHash));
    }

    /// <summary>
    /// A folder that cannot be read or written gives an empty salt rather than an error.
    /// </summary>
    private static string ReadOrCreateSalt(string storageRoot)
    {
        try
        {
            string path = Path.Combine(storageRoot ?? string.Empty, SaltFileName);
            if (File.Exists(path))
            {
                return File.ReadAllText(path, Encoding.UTF8).Trim();
            }

            string salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            File.WriteAllText(path, salt, Encoding.UTF8);
            return salt;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
