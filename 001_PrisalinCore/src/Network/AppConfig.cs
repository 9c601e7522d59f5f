/*
 * Compile-time constants and base URIs shared by the networking code.
 */
namespace Prisalin.Core.Network;

public static class AppConfig
{
    public const string AppName = "Prisalin";
    public const string ShopTenant = "prisalin";

    public const int AppVersionCode = 101;
    public const string AppVersionName = "1.0.1";

    public const bool UseDirectNode = false;

    public const int Terminal = 4;

    /// <summary>
    /// Read once at type initialization; when PRISALIN_API_URL is set, it overrides the default and
    /// must be an absolute URI, or the Uri constructor throws.
    /// </summary>
    public static Uri ApiBaseURL { get; } = new Uri(Environment.GetEnvironmentVariable("PRISALIN_API_URL") ?? "https://api.chatservice.example/");
    /// <summary>
    /// Settable at runtime; ApiClient reads it on each upload, so a change affects later uploads.
    /// </summary>
    public static Uri UploadBaseURL { get; set; } = new Uri("https://upload.chatservice.example/");
    public static Uri WhatsAppBaseURL { get; set; } = new Uri("http://203.0.113.10:8890/");
    public static Uri DebugDirectWSS { get; } = new Uri("wss://ws.chatservice.example/im");

    public const bool AppleSignInEnabled = false;
    public const bool GoogleSignInEnabled = false;
    public const bool FacebookSignInEnabled = false;
    public const int RequestTimeoutSeconds = 20;
    public const int TrtcSdkAppId = 0;
}
