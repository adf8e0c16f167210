using System.Security.Cryptography;

namespace SELVOTEC.Core.Utilities;

public static class HashUtility
{
    public static string ComputeFileSha256Base64(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        return Convert.ToBase64String(sha256.ComputeHash(stream));
    }
}
