/*
 * The release-signing trust anchors built into this build. Only the development public key is
 * embedded, under the id zallebex-platform-dev-1; its private half is held by the stub signing
 * tool in stubs/PlatformReleaseSigner, and production release keys are not in the repository.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.PlatformCore;

/// <summary>
/// The trust anchors built into this build. This repository embeds only the development release
/// key, whose private half the stub signing tool (stubs/PlatformReleaseSigner) holds; production
/// release keys are not part of the repository.
/// </summary>
public static class PlatformEmbeddedTrust
{
    private const string DevelopmentPublicKey =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAz3I53DSfjx8DL9HY8RFSZL3/+kPVNo/Lk6ThGIfUIWeUY13+mvxq1Oko7DdmtZUH2DLIG3sswcszZVBb8hRzIIfePXLbqXyHKXfezH22R2Xej976BkXxn6/3xh2ZqwNgz6zzzAAl7mgQSzdEpTPGwPfCI9zX/NtCUlc9GMy+Gm4rRigaI/jpzGnheEQXs61Lijb9ZfKPBGJEU/krnsa9+QnB1+IUhjC8YRRSkKJ/PH/Kj0Dy/QJc/hfmA3GnVA+wOsOm0USupXB57hstWJi+DgIY9pARDJ2BpBjw1sPBDB/tXMeJK4VNPAr/7yOSI8Q92nTbA6QTGDL0Q/glxFC9ad3c+5Ec/VOmzMehcQnjguRXFG0pOGJGystFDMBnFLnjggpD8uWB1hI2PswUGxvtqTGQW2FeoH9+5nO2zSZAnRzs+dODdZ1jQJh4nP6IQcsBm6ztkt7Jsz3Cce4kMgsm1NiHeqy/ovxxx8E3df07SsUi2FMzIOsnjaMqlOWoGF0xAgMBAAE=";

    public static PlatformTrustKeyRing CreateKeyRing()
    {
        return new PlatformTrustKeyRing(new Dictionary<string, byte[]>
        {
            ["zallebex-platform-dev-1"] = Convert.FromBase64String(DevelopmentPublicKey)
        });
    }
}
