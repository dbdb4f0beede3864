using System.Security.Cryptography;
using System.Text;

namespace CaptureStudio.Core.Licensing;

/// <summary>
/// The device code a copy checks in as, derived from a machine secret. The
/// code carries no key material — it is the secret hashed, truncated and
/// separated into groups — but the same secret always hashes to the same code.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>The code for one machine secret: five groups of four hex
    /// digits.</summary>
    public static string CodeFor(string machineSecret)
    {
        // The fixed prefix separates this hash from any other use of the same secret, so the same
        // secret always yields the same code.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("CaptureStudio-device-v1:" + machineSecret));
        // Ten bytes give twenty hex digits, exactly the five groups of four taken below.
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join('-', Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
