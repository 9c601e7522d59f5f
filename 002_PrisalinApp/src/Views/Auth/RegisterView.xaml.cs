/*
 * Localizes the form, then turns RegisterViewModel property changes into control state. Loading
 * disables every input and closes any old error. An error message is shown in the bar and then
 * consumed. A completed sign-up becomes a Registered event carrying the trimmed user name, which
 * the host uses to return to sign-in.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.Auth;

/// <summary>注册表单（登录页内嵌）。注册成功不自动登录，由宿主切回登录并带上用户名。</summary>
public sealed partial class RegisterView : UserControl
{
    public RegisterViewModel ViewModel { get; } = new();

    /// <summary>注册成功，参数为用户名。</summary>
    public event EventHandler<string>? Registered;

    public event EventHandler? BackRequested;

    public RegisterView()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("register.title");
        UserNameBox.PlaceholderText = Loc.T("login.username_placeholder");
        NickNameBox.PlaceholderText = Loc.T("register.nickname_placeholder");
        PasswordInput.PlaceholderText = Loc.T("login.password_placeholder");
        ConfirmInput.PlaceholderText = Loc.T("register.confirm_password_placeholder");
        SubmitText.Text = Loc.T("register.submit");
        BackLink.Content = Loc.T("register.back_to_login");
        // RegisterViewModel raises PropertyChanged on the UI thread.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(RegisterViewModel.IsLoading):
                UserNameBox.IsEnabled = NickNameBox.IsEnabled = PasswordInput.IsEnabled = ConfirmInput.IsEnabled
                    = !ViewModel.IsLoading;
                // Starting a new attempt hides the previous error bar.
                if (ViewModel.IsLoading) ErrorBar.IsOpen = false;
                break;
            case nameof(RegisterViewModel.ErrorMessage):
                if (ViewModel.ErrorMessage is { Length: > 0 } msg)
                {
                    ErrorBar.Message = msg;
                    ErrorBar.IsOpen = true;
                    ViewModel.ConsumeError();
                }
                break;
            case nameof(RegisterViewModel.RegisteredIn):
                if (!ViewModel.RegisteredIn) break;
                // Reset, or a second sign-up from this form would raise no change.
                ViewModel.RegisteredIn = false;
                // The name is trimmed before it leaves the form, and both password fields are
                // cleared so they are empty if the form is shown again.
                var userName = ViewModel.UserName.Trim();
                ViewModel.Password = ViewModel.ConfirmPassword = "";
                // Raised last, after the view model is reset, so a handler sees the form already
                // cleared.
                Registered?.Invoke(this, userName);
                break;
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
