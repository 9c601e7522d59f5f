/*
 * Drives the sign-in form from LoginViewModel. Property changes are moved to the UI thread and
 * turned into control state, a message bar, the captcha overlay or navigation to MainShellPage.
 * The register form and legal views are panels on this page that are swapped in and out, and a
 * finished registration returns to sign-in with the user name filled in. The captcha flow runs
 * from NeedCaptcha to the overlay, then to the Verified token and the retry, with
 * ConsumeNeedCaptcha called on every close.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.App.Platform;
using Prisalin.App.Views.Auth;
using Prisalin.App.Views.Settings;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views;

/// <summary>登录页：账号密码登录 + 滑块验证码；内嵌注册表单与协议查看。登录成功进入主壳。</summary>
public sealed partial class LoginPage : Page
{
    public LoginViewModel ViewModel { get; } = new();

    public LoginPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("login.title");
        UserNameBox.PlaceholderText = Loc.T("login.username_placeholder");
        PasswordInput.PlaceholderText = Loc.T("login.password_placeholder");
        RememberCheck.Content = Loc.T("login.remember_password");
        SubmitText.Text = Loc.T("login.submit");
        NoAccountText.Text = Loc.T("login.no_account");
        RegisterLink.Content = Loc.T("login.register_link");
        TermsLink.Content = Loc.T("about.user_agreement");
        PrivacyLink.Content = Loc.T("about.privacy_policy");
        CaptchaCancelButton.Content = Loc.T("common.cancel");
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        RegisterPanel.Registered += OnRegistered;
        RegisterPanel.BackRequested += (_, _) => ShowRegister(false);
        // 登录页用小窗，进入主壳后 MainShellPage 再放大。
        Loaded += (_, _) => App.SetWindowSize(440, 640, false);
    }

    /// <summary>LoginViewModel is a plain ObservableObject, so a change may arrive off the UI thread.</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // On the UI thread the change applies at once. Otherwise it is queued, so the property is
        // read when the queued call runs, not when the change was raised.
        if (DispatcherQueue.HasThreadAccess) Apply(e.PropertyName);
        else DispatcherQueue.TryEnqueue(() => Apply(e.PropertyName));
    }

    private void Apply(string? propertyName)
    {
        switch (propertyName)
        {
            case nameof(LoginViewModel.IsLoading):
                UserNameBox.IsEnabled = PasswordInput.IsEnabled = RememberCheck.IsEnabled = !ViewModel.IsLoading;
                // A new attempt hides whatever message was shown, including a registration
                // success.
                if (ViewModel.IsLoading) MessageBar.IsOpen = false;
                break;
            case nameof(LoginViewModel.ErrorMessage):
                if (ViewModel.ErrorMessage is { Length: > 0 } msg)
                {
                    ShowMessage(msg, InfoBarSeverity.Error);
                    ViewModel.ConsumeError();
                }
                break;
            case nameof(LoginViewModel.NeedCaptcha):
                if (ViewModel.NeedCaptcha) ShowCaptcha();
                break;
            case nameof(LoginViewModel.LoggedIn):
                // Only a change to true navigates; false does nothing.
                if (ViewModel.LoggedIn) Frame.Navigate(typeof(MainShellPage));
                break;
        }
    }

    private void ShowMessage(string message, InfoBarSeverity severity)
    {
        MessageBar.Severity = severity;
        MessageBar.Message = message;
        MessageBar.IsOpen = true;
    }

    // ---------------- 验证码 ----------------

    /// <summary>A fresh view each time: SliderCaptchaView loads its puzzle when constructed.</summary>
    private void ShowCaptcha()
    {
        var captcha = new SliderCaptchaView();
        captcha.Verified += OnCaptchaVerified;
        // Replacing the child drops any earlier captcha view still hosted.
        CaptchaHost.Child = captcha;
        CaptchaOverlay.Visibility = Visibility.Visible;
    }

    private async void OnCaptchaVerified(object? sender, string token)
    {
        // Closing first clears the overlay before the retry, so a captcha requested by the retry
        // opens a fresh view instead of finding the old one.
        CloseCaptcha();
        // The view model catches every failure of the retry and reports it through ErrorMessage.
        await ViewModel.RetryLoginWithCaptchaAsync(token);
    }

    private void OnCaptchaCancel(object sender, RoutedEventArgs e) => CloseCaptcha();

    private void CloseCaptcha()
    {
        CaptchaHost.Child = null;
        CaptchaOverlay.Visibility = Visibility.Collapsed;
        // Runs on both verify and cancel, so the view model hears that the captcha request was
        // handled either way.
        ViewModel.ConsumeNeedCaptcha();
    }

    // ---------------- 注册 / 协议 ----------------

    private void OnRegisterClick(object sender, RoutedEventArgs e) => ShowRegister(true);

    private void ShowRegister(bool show)
    {
        // Any open message is closed when switching between sign-in and register.
        MessageBar.IsOpen = false;
        SignInPanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        RegisterPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRegistered(object? sender, string userName)
    {
        ViewModel.UserName = userName;
        // The password is cleared, so the new account's password must be typed in to sign in.
        ViewModel.Password = "";
        ShowRegister(false);
        ShowMessage(Loc.T("register.success"), InfoBarSeverity.Success);
    }

    private void OnTermsClick(object sender, RoutedEventArgs e) => ShowLegal(LegalPage.LegalKind.Tos);

    private void OnPrivacyClick(object sender, RoutedEventArgs e) => ShowLegal(LegalPage.LegalKind.Privacy);

    private void ShowLegal(LegalPage.LegalKind kind)
    {
        // A new view is made per click, and its back handler removes it and hides the host.
        var view = new LegalView(kind);
        view.BackRequested += (_, _) =>
        {
            LegalHost.Child = null;
            LegalHost.Visibility = Visibility.Collapsed;
        };
        LegalHost.Child = view;
        LegalHost.Visibility = Visibility.Visible;
    }
}
