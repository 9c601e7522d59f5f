/*
 * Wraps account and verification endpoints as ApiClient extension methods. Each method builds a
 * fixed relative path and a small request object, then forwards to one of ApiClient's POST, GET,
 * PUT-with-body, POST-with-query or DELETE helpers. SendSmsCodeAsync takes an image-captcha id and
 * code alongside the phone, so an image captcha from SendImageCaptchaAsync is needed first. The
 * codes sent by SMS or mail are what BindPhoneAsync and BindEmailAsync take. Methods returning a
 * plain Task still name EmptyValue as the response type and discard it.
 */
using System.Threading.Tasks;
using Prisalin.Core;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class AccountApi
{   
    /// <summary>
    /// 图形验证码
    /// </summary>    
    public static Task<CaptchaImageVo> SendImageCaptchaAsync(this ApiClient api)
    {
        // An EmptyValue body is sent because PostAsync needs a request type even though this call
        // supplies no input.
        return api.PostAsync<EmptyValue, CaptchaImageVo>("captcha/img/code", new EmptyValue());
    }

    public static Task<bool> VerifyImageCaptchaAsync(this ApiClient api, string id, string code)
    {
        // Sends id and code as query parameters through GetAsync's tuple overload rather than in a
        // body, and reads the response directly as a bool.
        return api.GetAsync<bool>("captcha/img/vertify", new[] { ("id", id), ("code", code) });
    }

    public static Task SendSmsCodeAsync(this ApiClient api, string phone, string captchaId, string captchaCode)
    {
        return api.PostAsync<SendSmsCodeRequest, EmptyValue>("captcha/sms/code", new SendSmsCodeRequest
        {
            phone = phone,
            id = captchaId,
            code = captchaCode
        });
    }

    public static Task SendMailCodeAsync(this ApiClient api, string email)
    {
        return api.PostAsync<SendMailCodeRequest, EmptyValue>("captcha/mail/code", new SendMailCodeRequest
        {
            email = email
        });
    }

    public static Task BindPhoneAsync(this ApiClient api, string phone, string code)
    {
        return api.PutWithBodyAsync<BindPhoneRequest, EmptyValue>("user/bindPhone", new BindPhoneRequest
        {
            phone = phone,
            code = code
        });
    }

    public static Task BindEmailAsync(this ApiClient api, string email, string code)
    {
        return api.PutWithBodyAsync<BindEmailRequest, EmptyValue>("user/bindEmail", new BindEmailRequest
        {
            email = email,
            code = code
        });
    }

    public static Task ModifyPasswordAsync(this ApiClient api, string oldPassword, string newPassword)
    {
        return api.PutWithBodyAsync<ModifyPwdRequest, EmptyValue>("modifyPwd", new ModifyPwdRequest
        {
            oldPassword = oldPassword,
            newPassword = newPassword
        });
    }

    /// <summary>
    /// 绑定第三方账号
    /// </summary>    
    public static Task BindOAuthAsync(this ApiClient api, string provider, string idToken, string? accessToken = null)
    {
        // accessToken is optional and stays null when the caller has only an id token.
        var request = new OAuthVerifyRequest
        {
            provider = provider,
            idToken = idToken,
            accessToken = accessToken
        };
        return api.PostAsync<OAuthVerifyRequest, EmptyValue>("account/bind-oauth", request);
    }   

    public static Task<RecoveryLockVo> RecoveryLockAsync(this ApiClient api, int days)
    {
        // days goes on the query string of a POST, not in a body; for example, days 7 sends
        // days=7.
        return api.PostQueryAsync<RecoveryLockVo>(
            "account/recovery-lock",
            new[] { ("days", days.ToString()) }
        );
    }

    /// <summary>
    /// GET /account/recovery-lock - 查询账号保护锁状态
    /// </summary>    
    public static Task<RecoveryLockVo> RecoveryLockStatusAsync(this ApiClient api)
    {
        return api.GetAsync<RecoveryLockVo>("account/recovery-lock");
    }

    /// <summary>
    /// DELETE /account/recovery-lock - 解除账号保护锁
    /// </summary>    
    public static Task RecoveryUnlockAsync(this ApiClient api)
    {
        // The same account/recovery-lock path serves setting (POST), status (GET) and removal
        // (DELETE), told apart only by HTTP method.
        return api.DeleteAsync<EmptyValue>("account/recovery-lock");
    }

    /// <summary>
    /// GET /account/security - 获取账号安全状态
    /// </summary>    
    public static Task<AccountSecurityVo> GetAccountSecurityAsync(this ApiClient api)
    {
        return api.GetAsync<AccountSecurityVo>("account/security");
    }
}
