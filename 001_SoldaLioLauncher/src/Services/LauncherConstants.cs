/*
 * Holds the fixed API base address and the manifest public key, and ResolveApiBaseUrl always
 * returns that default.
 */
namespace SoldaLio.Launcher.Services;

public static class LauncherConstants
{
    public const string DefaultApiBaseUrl = "https://game-launcher.example/api/launcher";
    public const string ManifestPublicKeyBase64 = "GYeyD5LzBPOwH2heLT8RtVMg0wuVBU8XW+kDuRxEd+Y=";

    public static string ResolveApiBaseUrl()
    {
        return DefaultApiBaseUrl;
    }
}
