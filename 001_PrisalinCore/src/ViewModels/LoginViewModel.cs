/*
 * Drives a login form: prefilled from CredentialStore, it sends the trimmed user name and the
 * password to AuthService, saves the credentials on success, and maps server error codes to
 * LastErrorCode and ErrorMessage. A captcha-required response sets NeedCaptcha and keeps the
 * pending credentials, so the view can later call RetryLoginWithCaptchaAsync with a token and
 * ConsumeNeedCaptcha to reset the flag. Changes to IsLoading, UserName and Password refresh
 * SubmitCommand's CanExecute.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Network;

namespace Prisalin.Core.ViewModels;

public partial class LoginViewModel : ObservableObject {
    [ObservableProperty]
    private string _userName = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _loggedIn;

    [ObservableProperty]
    private bool _rememberPassword;

    [ObservableProperty]
    private bool _needCaptcha;

    [ObservableProperty]
    private int? _lastErrorCode;

    public const int CodePasswordIncorrect = 10001;
    /// <summary>
    /// Private because this code is answered with NeedCaptcha and is never put into LastErrorCode.
    /// </summary>
    private const int CodeLoginCaptchaRequired = 10005;
    public const int CodeLoginLocked = 10006;
    public const int CodeUserNotFound = 10007;
    public const int CodeAccountUnregistered = 10008;

    /// <summary>
    /// Credentials of the last submit, kept across a captcha round so the retry reuses them; they
    /// are cleared only on success.
    /// </summary>
    private string? _pendingUserName;
    private string? _pendingPassword;

    public LoginViewModel() {
        // When the stored flag is true, this assignment fires OnRememberPasswordChanged, which
        // writes the same value back.
        RememberPassword = CredentialStore.RememberPassword;
        if (CredentialStore.SavedUserName is { } savedUser) {
            UserName = savedUser;
        }

        if (RememberPassword && CredentialStore.SavedPassword is { } savedPwd) {
            Password = savedPwd;
        }
    }

    /// <summary>
    /// Whitespace-only names are rejected, but any non-empty password counts, even spaces;
    /// IsLoading blocks a second submit while one is in flight.
    /// </summary>
    public bool CanSubmit => !string.IsNullOrWhiteSpace(UserName)
                             && Password.Length > 0
                             && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync() {
        var user = UserName.Trim();
        var pwd = Password;
        _pendingUserName = user;
        _pendingPassword = pwd;
        await DoLoginAsync(user, pwd, null);
    }

    /// <summary>
    /// Does nothing unless a submit is pending, for example after a success has cleared the stored
    /// credentials.
    /// </summary>
    public async Task RetryLoginWithCaptchaAsync(string? token) {
        if (_pendingUserName is not { } u || _pendingPassword is not { } p) {
            return;
        }

        await DoLoginAsync(u, p, token);
    }

    public void ConsumeNeedCaptcha() {
        NeedCaptcha = false;
    }

    private async Task DoLoginAsync(string user, string pwd, string? captchaToken) {
        IsLoading = true;
        ErrorMessage = null;
        // Reset first so that a captcha or non-API failure leaves no stale code or message from an
        // earlier attempt.
        LastErrorCode = null;
        try {
            await AuthService.Shared.LoginAsync(user, pwd, captchaToken);
            CredentialStore.Save(user, pwd, RememberPassword);
            _pendingUserName = null;
            _pendingPassword = null;
            LoggedIn = true;
        }
        catch (ApiException apiEx)
            when (apiEx.ErrorKind == ApiException.Kind.Server && apiEx.ServerCode == CodeLoginCaptchaRequired) {
            // Filtered clauses are tried in order before the general ApiException handler; the
            // captcha case sets only the flag and no ErrorMessage.
            NeedCaptcha = true;
        }
        catch (ApiException apiEx)
            when (apiEx.ErrorKind == ApiException.Kind.Server && apiEx.ServerCode == CodeLoginLocked) {
            LastErrorCode = CodeLoginLocked;
            ErrorMessage = "登录失败次数过多，请稍后再试";
        }
        catch (ApiException apiEx)
            when (apiEx.ErrorKind == ApiException.Kind.Server && apiEx.ServerCode == CodePasswordIncorrect) {
            LastErrorCode = CodePasswordIncorrect;
            ErrorMessage = "密码不正确";
        }
        catch (ApiException apiEx)
            when (apiEx.ErrorKind == ApiException.Kind.Server && apiEx.ServerCode == CodeUserNotFound) {
            LastErrorCode = CodeUserNotFound;
            ErrorMessage = "用户不存在";
        }
        catch (ApiException apiEx)
            when (apiEx.ErrorKind == ApiException.Kind.Server && apiEx.ServerCode == CodeAccountUnregistered) {
            LastErrorCode = CodeAccountUnregistered;
            ErrorMessage = "您的账号已注销";
        }
        catch (ApiException apiEx) {
            // Other server codes pass through as they are; a non-server ApiException leaves the
            // code null.
            LastErrorCode = apiEx.ErrorKind == ApiException.Kind.Server ? apiEx.ServerCode : null;
            ErrorMessage = apiEx.Message;
        }
        catch (System.Exception ex) {
            Console.WriteLine($"[LoginViewModel] submit error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally {
            IsLoading = false;
        }
    }

    public void ConsumeError() {
        ErrorMessage = null;
    }

    partial void OnUserNameChanged(string value) {
        SubmitCommand.NotifyCanExecuteChanged();
    }

    partial void OnPasswordChanged(string value) {
        SubmitCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsLoadingChanged(bool value) {
        SubmitCommand.NotifyCanExecuteChanged();
    }

    partial void OnRememberPasswordChanged(bool value) {
        // Unchecking wipes the stored password at once rather than at the next login.
        CredentialStore.RememberPassword = value;
        if (!value) {
            CredentialStore.ClearPassword();
        }
    }
}
