/*
 * Holds the registration form fields, shows password hints and enables SubmitCommand only when the
 * input is valid. It sends the form through AuthService.Shared.RegisterAsync. The generated
 * properties raise change notifications, so the hints and the command's enabled state update as
 * the user types. IsLoading turns the command off while a request is running. Success only sets
 * RegisteredIn; any exception puts its message in ErrorMessage until ConsumeError clears it.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Network;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 注册 ViewModel — 登记端登录页 register 模式的表单 + 提交。
///
/// 沿用 ApiException.Message 透传后端真实提示的做法，
/// 避免 generic "提交失败，请重试" 屏蔽真因。
/// </summary>
public partial class RegisterViewModel : PrisalinViewModel
{
    /// <summary>
    /// CanSubmit checks UserName with IsNullOrWhiteSpace, but the value is sent trimmed: "  bob "
    /// submits "bob", while "   " keeps the command disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _userName = "";

    [ObservableProperty]
    private string _nickName = "";

    /// <summary>
    /// Example: Password "abcd" shows the length hint and blocks submit; "abcde" with an identical
    /// ConfirmPassword enables it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordMatchError))]
    [NotifyPropertyChangedFor(nameof(PasswordLengthError))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _password = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordMatchError))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _confirmPassword = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _registeredIn;

    /// <summary>
    /// 守卫条件 = 用户名非空 + 密码 ≥ 5 + 两次一致 + 不在 loading。
    /// </summary>
    public bool CanSubmit =>
        !string.IsNullOrWhiteSpace(UserName) &&
        Password.Length >= 5 &&
        Password == ConfirmPassword &&
        !IsLoading;

    /// 两次密码输入做到一致的提示文案；null = 无错。
    public string? PasswordMatchError =>
        !string.IsNullOrEmpty(ConfirmPassword) && ConfirmPassword != Password
            ? "两次输入的密码不一致"
            : null;

    /// 密码长度提示（至少 5 位）；空态不提示。
    public string? PasswordLengthError =>
        !string.IsNullOrEmpty(Password) && Password.Length < 5
            ? "密码至少 5 位"
            : null;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Setting IsLoading first re-evaluates CanSubmit, so a second click cannot start a
        // parallel request.
        IsLoading = true;
        ErrorMessage = null;
        // An empty NickName is sent as null, but a whitespace-only NickName is sent unchanged.
        try
        {
            // 注册后**不**自动登录，成功后只置 RegisteredIn=true。
            await AuthService.Shared.RegisterAsync(
                UserName.Trim(),
                Password,
                string.IsNullOrEmpty(NickName) ? null : NickName
            );
            RegisteredIn = true;
        }
        catch (ApiException ex)
        {
            // 服务端业务错误 — 直接显示后端 Message，否则用户看到 generic 不知道哪里错
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RegisterViewModel] submit error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally
        {
            // IsLoading is reset on every path, which re-enables submit after both success and
            // failure.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Clearing the message means a later identical error is a real value change and raises a
    /// notification again.
    /// </summary>
    public void ConsumeError() => ErrorMessage = null;
}
