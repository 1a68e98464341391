using Microsoft.AspNetCore.DataProtection;

namespace DorteRen;

/// <summary>
/// Protects saved credentials for this user with ASP.NET Core data protection; its keys live in
/// the keys folder of the data folder.
/// </summary>
static class CredentialProtection
{
    static readonly IDataProtector Protector = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(AppPaths.DataDirectory, "keys"))).CreateProtector("DorteRen.Membership");
    public static byte[] Protect(byte[] data) => Protector.Protect(data);
    public static byte[] Unprotect(byte[] data) => Protector.Unprotect(data);
}
