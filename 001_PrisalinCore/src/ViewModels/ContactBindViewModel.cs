/*
 * View model for a dialog that binds a phone number or an email address to the account. Open
 * resets every field for the chosen kind. SendCodeAsync mails a code directly for email, but for a
 * phone it shows an image captcha, and SubmitCaptchaAsync must verify that captcha before the SMS
 * is requested. A successful send starts a 60-second countdown that blocks resending, and
 * BindAsync submits the typed value with the received code. Computed flags such as CanSendCode and
 * CanBind are refreshed through NotifyPropertyChangedFor on the fields they read, and failures
 * surface through ErrorMessage, which the UI clears with ConsumeError.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

public sealed partial class ContactBindViewModel : PrisalinViewModel
{
    /// <summary>
    /// Accepts exactly 11 digits starting with 1 and a second digit of 3–9, e.g. "13812345678"
    /// matches while "12812345678" and a 10-digit number fail.
    /// </summary>
    private static readonly Regex PhoneRegex = new(@"^1[3-9]\d{9}$");
    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private const int ResendSeconds = 60;

    [ObservableProperty] private bool _isOpen;

    /// <summary>
    /// Kind switches every label and the validation rule, so every property derived from it is
    /// re-announced.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPhone))]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(InputPlaceholder))]
    [NotifyPropertyChangedFor(nameof(InputLabel))]
    [NotifyPropertyChangedFor(nameof(InputValid))]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    [NotifyPropertyChangedFor(nameof(CanBind))]
    private BindKind _kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InputValid))]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    [NotifyPropertyChangedFor(nameof(CanBind))]
    private string _input = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBind))]
    private string _code = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    [NotifyPropertyChangedFor(nameof(SendCodeText))]
    private int _countdown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private bool _sendingCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBind))]
    private bool _binding;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _bound;
    [ObservableProperty] private bool _captchaVisible;        // 图形验证码弹窗是否可见
    [ObservableProperty] private string? _captchaImage;       // img[...]：base64 / data URL / http URL

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitCaptcha))]
    private string _captchaCode = "";    // 用户输入的图形验证码

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitCaptcha))]
    private bool _captchaLoading;        // 图形验证码加载中

    /// <summary>
    /// Set by ReloadCaptchaAsync and read by SubmitCaptchaAsync; it is null until a captcha loads
    /// successfully.
    /// </summary>
    private string? _captchaId;
    private CancellationTokenSource? _countdownCts;

    public bool IsPhone => Kind == BindKind.Phone;

    public string Title => IsPhone ? "绑定手机" : "绑定邮箱";

    public string InputPlaceholder => IsPhone ? "请输入手机号" : "请输入邮箱";

    public string InputLabel => IsPhone ? "手机号" : "邮箱";

    /// <summary>
    /// Input is trimmed here and before every API call, so surrounding spaces neither fail
    /// validation nor reach the server.
    /// </summary>
    public bool InputValid => IsPhone ? PhoneRegex.IsMatch(Input.Trim()) : EmailRegex.IsMatch(Input.Trim());

    /// <summary>
    /// With Countdown at 42, sending stays disabled even for a valid input until the countdown
    /// reaches 0.
    /// </summary>
    public bool CanSendCode => !SendingCode && Countdown == 0 && InputValid;

    public string SendCodeText => Countdown > 0 ? $"{Countdown}s 后重发" : "获取验证码";

    public bool CanBind => !Binding && InputValid && Code.Trim().Length > 0;

    public bool CanSubmitCaptcha => !CaptchaLoading && CaptchaCode.Trim().Length > 0;

    /// <summary>以指定种类打开（切换种类时清空输入态）。</summary>
    public void Open(BindKind kind)
    {
        // Stops any running countdown loop first, so it cannot keep decrementing Countdown after
        // the reset below.
        CancelCountdown();
        Kind = kind;
        Input = "";
        Code = "";
        Countdown = 0;
        SendingCode = false;
        Binding = false;
        ErrorMessage = null;
        Bound = false;
        CaptchaVisible = false;
        CaptchaImage = null;
        CaptchaCode = "";
        CaptchaLoading = false;
        _captchaId = null;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close()
    {
        CancelCountdown();
        IsOpen = false;
    }

    /// <summary>错误提示已被 UI 触发弹出后清空，避免重复弹。</summary>
    public void ConsumeError() => ErrorMessage = null;

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (!CanSendCode)
            return;

        ErrorMessage = null;

        // The phone path does not set SendingCode here; SubmitCaptchaAsync sets it around the
        // actual SMS request.
        if (IsPhone)
        {
            // 手机号：必须先过图形验证码，拿到验证码后再发短信
            await OpenCaptchaAsync();
            return;
        }

        // 邮箱：直接发
        SendingCode = true;
        try
        {
            await AccountApi.SendMailCodeAsync(ApiClient.Shared, Input.Trim());
            // The countdown starts only after the server accepted the request, so a failed send
            // leaves the button enabled.
            StartCountdown();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactBind] send mail code failed: {ex}");
            // An ApiException's own message is shown as is; any other exception gets a generic
            // retry text.
            ErrorMessage = ex is ApiException api ? api.Message : "验证码发送失败，请稍后重试";
        }
        finally
        {
            SendingCode = false;
        }
    }

    // ==================== 图形验证码（仅手机） ====================

    private async Task OpenCaptchaAsync()
    {
        CaptchaVisible = true;
        CaptchaCode = "";
        await ReloadCaptchaAsync();
    }

    [RelayCommand]
    private async Task ReloadCaptchaAsync()
    {
        CaptchaLoading = true;
        ErrorMessage = null;
        try
        {
            var vo = await AccountApi.SendImageCaptchaAsync(ApiClient.Shared);
            _captchaId = vo.id;
            CaptchaImage = vo.image;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactBind] load image captcha failed: {ex}");
            ErrorMessage = ex is ApiException api ? api.Message : "图形验证码加载失败";
        }
        finally
        {
            CaptchaLoading = false;
        }
    }

    [RelayCommand]
    private async Task SubmitCaptchaAsync()
    {
        // Also returns when no captcha id exists, e.g. when the image failed to load.
        if (!CanSubmitCaptcha || _captchaId is null)
            return;

        SendingCode = true;
        ErrorMessage = null;
        try
        {
            var ok = await AccountApi.VerifyImageCaptchaAsync(ApiClient.Shared, _captchaId, CaptchaCode.Trim());
            // On a wrong answer, the typed code is cleared and a new captcha is fetched instead of
            // sending the SMS.
            if (!ok)
            {
                ErrorMessage = "图形验证码错误，已刷新";
                CaptchaCode = "";
                await ReloadCaptchaAsync();
                return;
            }

            // The SMS request carries the same captcha id and answer that were just verified.
            await AccountApi.SendSmsCodeAsync(ApiClient.Shared, Input.Trim(), _captchaId, CaptchaCode.Trim());
            CaptchaVisible = false;
            StartCountdown();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactBind] verify captcha / send sms failed: {ex}");
            ErrorMessage = ex is ApiException api ? api.Message : "验证码发送失败，请稍后重试";
        }
        finally
        {
            SendingCode = false;
        }
    }

    [RelayCommand]
    private void CloseCaptcha() => CaptchaVisible = false;

    [RelayCommand]
    private async Task BindAsync()
    {
        if (!CanBind)
            return;

        Binding = true;
        ErrorMessage = null;
        try
        {
            if (IsPhone)
                await AccountApi.BindPhoneAsync(ApiClient.Shared, Input.Trim(), Code.Trim());
            else
                await AccountApi.BindEmailAsync(ApiClient.Shared, Input.Trim(), Code.Trim());

            // After a successful bind the resend countdown is no longer needed, and Bound tells
            // the UI the binding succeeded.
            CancelCountdown();
            Bound = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactBind] bind failed: {ex}");
            ErrorMessage = ex is ApiException api ? api.Message : "绑定失败，请稍后重试";
        }
        finally
        {
            Binding = false;
        }
    }

    // ==================== 重发倒计时 ====================

    private void StartCountdown()
    {
        // Cancelling the previous source first keeps two loops from decrementing the same
        // Countdown.
        CancelCountdown();
        var cts = new CancellationTokenSource();
        _countdownCts = cts;
        Countdown = ResendSeconds;
        // The loop is not awaited; RunCountdownAsync catches its own exceptions.
        _ = RunCountdownAsync(cts.Token);
    }

    private async Task RunCountdownAsync(CancellationToken token)
    {
        try
        {
            // Starting from 60, the loop runs about 60 one-second ticks, or stops early when the
            // token is cancelled.
            while (Countdown > 0 && !token.IsCancellationRequested)
            {
                // A cancelled token makes Task.Delay throw OperationCanceledException, which the
                // first catch swallows.
                await Task.Delay(1000, token);
                Countdown--;
            }
        }
        catch (OperationCanceledException)
        {
            // cancelled
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactBind] countdown error: {ex}");
        }
    }

    private void CancelCountdown()
    {
        _countdownCts?.Cancel();
        _countdownCts?.Dispose();
        _countdownCts = null;
        // Resetting to 0 lets CanSendCode become true again once the input is valid and no send is
        // in flight.
        Countdown = 0;
    }
}
