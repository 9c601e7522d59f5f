/*
 * Request and response shapes for sign-in, registration, captcha, contact binding and password
 * change. The property names are lowercase, so with default System.Text.Json settings they appear
 * in JSON exactly as written. Required text fields default to "", so a fresh object never
 * serializes them as null.
 */
namespace Prisalin.Core.Network.Models;

/// <summary>
/// Password sign-in body; only userName and password are non-nullable, and the device and version
/// fields may be left null.
/// </summary>
public sealed class LoginRequest
{
    public string? appVersion { get; set; }
    public string? captchaToken { get; set; }
    public string? deviceId { get; set; }
    public string? deviceModel { get; set; }
    public string? osVersion { get; set; }
    public string password { get; set; } = "";
    public string? platform { get; set; }
    public int terminal { get; set; }
    public string userName { get; set; } = "";
    public int versionCode { get; set; }
}

/// <summary>
/// Third-party sign-in body; provider is the one required string, and the token, code and profile
/// fields stay null when unused.
/// </summary>
public sealed class OAuthLoginRequest
{
    public string? accessToken { get; set; }
    public string? avatar { get; set; }
    public string? code { get; set; }
    public string? email { get; set; }
    public string? idToken { get; set; }
    public string? nickName { get; set; }
    public string? oauthId { get; set; }
    public string provider { get; set; } = "";
    public int terminal { get; set; }
}

public sealed class RegisterRequest
{
    public string? mode { get; set; }
    public string? nickName { get; set; }
    public string password { get; set; } = "";
    public string userName { get; set; } = "";
}

/// <summary>
/// Token pair returned by sign-in; id is nullable, so a response without it deserializes with id
/// null.
/// </summary>
public sealed class LoginResponse
{
    public string accessToken { get; set; } = "";
    public long accessTokenExpiresIn { get; set; }
    public long? id { get; set; }
    public string refreshToken { get; set; } = "";
    public long refreshTokenExpiresIn { get; set; }
}

/// <summary>
/// image is nullable, and id is "" when the response omits it.
/// </summary>
public sealed class CaptchaImageVo
{
    public string id { get; set; } = "";
    public string? image { get; set; }
}

public sealed class SendSmsCodeRequest
{
    public string code { get; set; } = "";
    public string id { get; set; } = "";
    public string phone { get; set; } = "";
}

public sealed class SendMailCodeRequest
{
    public string email { get; set; } = "";
}

public sealed class BindPhoneRequest
{
    public string code { get; set; } = "";
    public string phone { get; set; } = "";
}

public sealed class BindEmailRequest
{
    public string code { get; set; } = "";
    public string email { get; set; } = "";
}

public sealed class ModifyPwdRequest
{
    public string newPassword { get; set; } = "";
    public string oldPassword { get; set; } = "";
}

/// <summary>
/// Unlike OAuthLoginRequest, idToken here is required and defaults to "".
/// </summary>
public sealed class OAuthVerifyRequest
{
    public string? accessToken { get; set; }
    public string idToken { get; set; } = "";
    public string provider { get; set; } = "";
}

/// <summary>
/// Both fields are nullable, so a body that omits them leaves null rather than false or 0.
/// </summary>
public sealed class RecoveryLockVo
{
    public bool? locked { get; set; }
    public long? untilEpochMs { get; set; }
}

/// <summary>
/// Carries the same locked and untilEpochMs pair as RecoveryLockVo, plus the bound providers and
/// email.
/// </summary>
public sealed class AccountSecurityVo
{
    public List<string>? boundProviders { get; set; }
    public string? email { get; set; }
    public bool? locked { get; set; }
    public long? untilEpochMs { get; set; }
}

/// <summary>
/// The image strings default to "", while the four size fields are nullable ints.
/// </summary>
public sealed class SliderCaptchaVO
{
    public string backgroundImage { get; set; } = "";
    public int? backgroundImageHeight { get; set; }
    public int? backgroundImageWidth { get; set; }
    public string id { get; set; } = "";
    public string templateImage { get; set; } = "";
    public int? templateImageHeight { get; set; }
    public int? templateImageWidth { get; set; }
}

/// <summary>
/// The sizes here are non-nullable ints, so null sizes from SliderCaptchaVO have to become numbers
/// before this is filled.
/// </summary>
public sealed class SliderCaptchaTrack
{
    public int bgImageHeight { get; set; }
    public int bgImageWidth { get; set; }
    public int left { get; set; }
    public long startTime { get; set; }
    public long stopTime { get; set; }
    public int templateImageHeight { get; set; }
    public int templateImageWidth { get; set; }
    public int top { get; set; }
    /// <summary>
    /// Starts as an empty list, so points can be added without a null check.
    /// </summary>
    public List<SliderCaptchaTrack.TrackPoint> trackList { get; set; } = new();

    public sealed class TrackPoint
    {
        public float t { get; set; }
        public float x { get; set; }
        public float y { get; set; }
    }
}

/// <summary>
/// track starts as a new SliderCaptchaTrack with every number 0 and an empty trackList.
/// </summary>
public sealed class SliderCaptchaCheckRequest
{
    public string id { get; set; } = "";
    public SliderCaptchaTrack track { get; set; } = new();
}

/// <summary>
/// token is nullable and stays null when the response omits it.
/// </summary>
public sealed class SliderCaptchaCheckResponse
{
    public bool success { get; set; }
    public string? token { get; set; }
}
