/*
 * Builds and runs the account security settings page in code. It loads the bound email, the Google
 * link flag and the recovery-lock state from the server, then draws every section from those
 * fields. LoadAsync fetches the state and switches between the loading, error and content panels.
 * Render clears and rebuilds the whole page, so each successful action first updates the fields
 * and then calls Render. Render also recreates the shared message line and stops the send-code
 * timer, so a message must be shown after a re-render, not before it. Password changes run in a
 * modal dialog that stays open on validation or server errors.
 */
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// Security.
///
///   ┌─ header hint + change-password row
///   ├─ bind email (two-step: send verification code → bind email)
///   │   once bound, shows the email with a "bound" tag
///   ├─ link Google — shows "linked" when bound, otherwise a hint on click
///   └─ recovery lock (1 / 7 day actions + unlock button when currently locked)
/// </summary>
public sealed partial class AccountSecurityPage : UserControl
{
    /// <summary>
    /// Set while a load is running, so a second call from Loaded or Retry returns at once instead
    /// of starting an overlapping fetch.
    /// </summary>
    private bool _loading;
    private string? _email;          // current bound email (null if none)
    private bool _locked;
    /// <summary>
    /// Lock end as Unix epoch milliseconds; 0 means the time is unknown or there is no lock, and
    /// FormatUntil shows it as a dash.
    /// </summary>
    private long _lockUntilMs;

    // Bind email + send code state
    private bool _googleLinked;
    /// <summary>
    /// One-second cooldown timer for the send-code button; null whenever no cooldown is running.
    /// </summary>
    private DispatcherTimer? _codeTimer;
    /// <summary>
    /// Seconds left in the cooldown; 0 or less means the button may be enabled again.
    /// </summary>
    private int _codeCountdown;
    /// <summary>
    /// Send-code button of the most recently built email form. It keeps pointing at that button
    /// after Render replaces the form.
    /// </summary>
    private Button? _sendCodeButton;
    /// <summary>
    /// Shared status line at the bottom of the page. Render creates a new one each time, and
    /// ShowMessage writes only to the current one.
    /// </summary>
    private TextBlock? _msg;

    public AccountSecurityPage()
    {
        InitializeComponent();
        TitleText.Text     = Prisalin.App.Platform.Loc.T("win.accsec.title");
        LoadingText.Text   = Prisalin.App.Platform.Loc.T("common.loading");
        RetryButton.Content = Prisalin.App.Platform.Loc.T("common.retry");
        // The returned task is discarded on purpose, because LoadAsync catches and shows its own
        // errors. Loaded can fire again when the control re-enters the tree, so this can trigger a
        // reload.
        Loaded += (_, _) => _ = LoadAsync();
    }

    /// <summary>
    /// Goes through the same guarded path as the first load, so pressing Retry during a load has no
    /// effect.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

    // ---------------------------------------------------------------
    // load
    // ---------------------------------------------------------------

    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        ShowState(LoadingState);
        try
        {
            // Render runs only after the fetch succeeds. On failure the content panel keeps its
            // old children but stays hidden.
            await FetchStateAsync();
            Render();
            ShowState(ContentRoot);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] load error: {ex}");
            // A server ApiException shows its own message. Any other exception shows the generic
            // localized load-failure text.
            ErrorText.Text = (ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.load_failed");
            ShowState(ErrorState);
        }
        finally
        {
            // Reset in finally, so a failed load still lets Retry start a new one.
            _loading = false;
        }
    }

    /// <summary>
    /// Fills the page fields from the server. The combined endpoint sets everything in one call and
    /// returns. If it throws, the fallbacks below run one by one. A failed fallback is only logged,
    /// so a field it should fill keeps its earlier value. When both fallbacks fail as well, the last
    /// error is rethrown, so LoadAsync shows the error state with Retry.
    /// </summary>
    private async System.Threading.Tasks.Task FetchStateAsync()
    {
        // Prefer the aggregate security endpoint; fall back to self + lock status when it is missing.
        try
        {
            AccountSecurityVo sec = await AccountApi.GetAccountSecurityAsync(ApiClient.Shared);
            _email       = sec.email;
            _locked      = sec.locked ?? false;
            _lockUntilMs = sec.untilEpochMs ?? 0L;
            // Linked only if some provider name equals "google", ignoring case. A null provider
            // list counts as not linked.
            _googleLinked = sec.boundProviders?.Exists(p => string.Equals(p, "google", StringComparison.OrdinalIgnoreCase)) ?? false;
            return;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] account/security unavailable, fallback: {ex}");
        }

        // Remembers whether the self fallback failed. The lock-status step uses it to decide
        // whether to rethrow.
        Exception? selfError = null;
        try
        {
            UserVo self = await FriendApi.FetchSelfAsync(ApiClient.Shared);
            // The fallback path never touches _googleLinked, so the page shows whatever value the
            // field already had (false on first load).
            _email = self.email;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] self fallback error: {ex}");
            selfError = ex;
        }

        try
        {
            RecoveryLockVo st = await AccountApi.RecoveryLockStatusAsync(ApiClient.Shared);
            _locked      = st.locked ?? false;
            _lockUntilMs = st.untilEpochMs ?? 0L;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] lock status fallback error: {ex}");
            // Rethrows the lock-status exception only when the self fallback also failed. If
            // either fallback succeeds, the page still renders with partial data.
            if (selfError is not null) throw;
        }
    }

    // ---------------------------------------------------------------
    // render
    // ---------------------------------------------------------------

    private void Render()
    {
        // The rebuild starts from an empty panel, so each call redraws every section from the
        // current fields.
        ContentRoot.Children.Clear();
        // Any running send-code cooldown is cancelled, because the button it updates is about to
        // be replaced.
        StopCodeTimer();

        // Header hint.
        ContentRoot.Children.Add(HintText(Prisalin.App.Platform.Loc.T("accsec.recovery_hint"), 2));

        // Change password.
        ContentRoot.Children.Add(SettingsUi.GroupCard(
            NavRow(Prisalin.App.Platform.Loc.T("changepwd.nav"), OnChangePasswordClick)));

        // Bind / change email header.
        ContentRoot.Children.Add(SettingsUi.GroupHeader(Prisalin.App.Platform.Loc.T("accsec.bind_email")));

        // A null or empty email shows the two-step bind form. Otherwise it shows the read-only
        // bound card, where the null-forgiving operator is justified by this check.
        ContentRoot.Children.Add(string.IsNullOrEmpty(_email)
            ? BindEmailForm()
            : BoundEmailCard(_email!));

        // Link Google.
        ContentRoot.Children.Add(SettingsUi.GroupHeader(Prisalin.App.Platform.Loc.T("accsec.link_section")));
        ContentRoot.Children.Add(SettingsUi.GroupCard(GoogleRow()));
        ContentRoot.Children.Add(HintText(Prisalin.App.Platform.Loc.T("win.accsec.link_google_footer"), 6));

        // Lock.
        ContentRoot.Children.Add(SettingsUi.GroupHeader(Prisalin.App.Platform.Loc.T("accsec.lock_section")));
        // Shows exactly one lock card: the unlock button with the end time while locked, or the
        // 1-day and 7-day actions while unlocked.
        ContentRoot.Children.Add(_locked ? LockedCard() : UnlockedCard());
        ContentRoot.Children.Add(HintText(Prisalin.App.Platform.Loc.T("win.accsec.lock_protect_hint"), 6));

        // Message line (reused).
        _msg = new TextBlock
        {
            FontSize = FontSizePreference.Scaled(13),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(4, 4, 4, 0),
        };
        // The message line is added last, so it sits below every section. It starts collapsed
        // until ShowMessage makes it visible.
        ContentRoot.Children.Add(_msg);
    }

    // ───────────────────────────────────────────────────────────────
    // Change password dialog (ContentDialog)
    // ───────────────────────────────────────────────────────────────

    /// <summary>Change password dialog: old, new and confirmed password, validated before saving.</summary>
    private async void OnChangePasswordClick()
    {
        var oldBox     = new PasswordBox { PlaceholderText = Prisalin.App.Platform.Loc.T("changepwd.old") };
        var newBox     = new PasswordBox { PlaceholderText = Prisalin.App.Platform.Loc.T("win.accsec.new_pwd_placeholder") };
        var confirmBox = new PasswordBox { PlaceholderText = Prisalin.App.Platform.Loc.T("changepwd.confirm") };
        // Inline error line for the dialog, shown in the same red used for page errors.
        var err = new TextBlock { FontSize = 12, Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 239, 68, 68)) };

        var panel = new StackPanel { Spacing = 12, Width = 320 };
        panel.Children.Add(oldBox);
        panel.Children.Add(newBox);
        panel.Children.Add(confirmBox);
        panel.Children.Add(err);

        var dialog = new ContentDialog
        {
            Title = Prisalin.App.Platform.Loc.T("changepwd.nav"),
            Content = panel,
            PrimaryButtonText = Prisalin.App.Platform.Loc.T("common.save"),
            CloseButtonText = Prisalin.App.Platform.Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // Validation runs in the primary-button handler, so the dialog stays open with an inline
        // error instead of closing on bad input.
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // A null password is treated as empty, so the checks below never see null.
            string old = oldBox.Password ?? "", nw = newBox.Password ?? "", cfm = confirmBox.Password ?? "";
            // Checks run in order, and the first failure wins: an empty old password, then a new
            // one shorter than 6 characters, then a confirmation mismatch, then a new password
            // equal to the old one. For example, old "abc123" with new and confirm both "abc12"
            // fails as too short before the mismatch check is reached.
            string? verr = string.IsNullOrEmpty(old) ? Prisalin.App.Platform.Loc.T("win.accsec.enter_old_pwd")
                : nw.Length < 6 ? Prisalin.App.Platform.Loc.T("win.accsec.new_pwd_too_short")
                : nw != cfm ? Prisalin.App.Platform.Loc.T("changepwd.mismatch")
                : nw == old ? Prisalin.App.Platform.Loc.T("win.accsec.new_pwd_same") : null;
            // Setting Cancel keeps the dialog open so the user can correct the fields.
            if (verr != null) { err.Text = verr; err.Visibility = Visibility.Visible; args.Cancel = true; return; }
            // The deferral holds the dialog open while the server call awaits. Without it, the
            // dialog would close before Cancel could be set on failure.
            var defer = args.GetDeferral();
            try
            {
                await AccountApi.ModifyPasswordAsync(ApiClient.Shared, old, nw);
                // On success Cancel stays false, so the dialog closes and the confirmation appears
                // on the page's message line.
                ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.pwd_changed_ok"), false);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[AccountSecurityPage] modifyPwd error: {ex}");
                err.Text = (ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.change_failed");
                err.Visibility = Visibility.Visible;
                // A server rejection keeps the dialog open and shows the error inside it, not on
                // the page.
                args.Cancel = true;
            }
            finally { defer.Complete(); }
        };

        // If the dialog cannot be shown, the exception is only logged and the page is left
        // unchanged.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { System.Console.WriteLine($"[AccountSecurityPage] change-pwd dialog error: {ex}"); }
    }

    // ---------------------------------------------------------------
    // Bind / change email
    // ---------------------------------------------------------------

    /// <summary>Already-bound state: shows the email address.</summary>
    private FrameworkElement BoundEmailCard(string email)
    {
        var tag = new TextBlock
        {
            Text = Prisalin.App.Platform.Loc.T("accsec.bound"),
            FontSize = FontSizePreference.Scaled(13),
            VerticalAlignment = VerticalAlignment.Center,
        };
        tag.Foreground = new SolidColorBrush(Color.FromArgb(255, 37, 165, 106)); // semantic.success
        // The email text is the row title, with the green bound tag on the trailing side.
        return SettingsUi.GroupCard(SettingsUi.Row(email, tag));
    }

    /// <summary>Two-step bind email form: email input, code input with "Send code" button,
    /// and a bind button.</summary>
    private FrameworkElement BindEmailForm()
    {
        var emailBox = new TextBox
        {
            PlaceholderText = Prisalin.App.Platform.Loc.T("accsec.email_placeholder"),
        };
        // MaxLength only limits typing to 6 characters. OnBindEmailAsync checks only that the code
        // is not empty.
        var codeBox = new TextBox
        {
            PlaceholderText = Prisalin.App.Platform.Loc.T("accsec.code_placeholder"),
            MaxLength = 6,
        };

        _sendCodeButton = new Button
        {
            Content = Prisalin.App.Platform.Loc.T("accsec.send_code"),
            MinWidth = 104,
        };
        // The email is read and trimmed at click time, so later edits to the box are picked up.
        _sendCodeButton.Click += async (_, _) =>
            await OnSendCodeAsync(emailBox.Text?.Trim() ?? string.Empty);

        var bindButton = new Button
        {
            Content = Prisalin.App.Platform.Loc.T("accsec.bind"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        // The bind button passes itself in, so the handler can disable it during the request and
        // re-enable it on failure.
        bindButton.Click += async (_, _) =>
            await OnBindEmailAsync(emailBox.Text?.Trim() ?? string.Empty,
                                   codeBox.Text?.Trim() ?? string.Empty,
                                   bindButton);

        // The star column lets the code box fill the width, and the auto column sizes to the
        // send-code button.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(codeBox, 0);
        grid.Children.Add(codeBox);
        Grid.SetColumn(_sendCodeButton, 1);
        grid.Children.Add(_sendCodeButton);

        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(14) };
        panel.Children.Add(emailBox);
        panel.Children.Add(grid);
        panel.Children.Add(bindButton);

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
        // Theme brushes are looked up by resource key, so the card follows light and dark themes
        // like the other group cards.
        SettingsUi.Themed(border, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        SettingsUi.Themed(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    /// <summary>Sends the verification code. 60s cooldown after success; on failure re-enable the button.</summary>
    private async System.Threading.Tasks.Task OnSendCodeAsync(string email)
    {
        // Invalid input only shows a message, and the button stays enabled.
        if (!IsValidEmail(email))
        {
            ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.invalid_email"), isError: true);
            return;
        }

        // Disabled before the request, so a second click cannot send another code while the first
        // is pending.
        if (_sendCodeButton != null) _sendCodeButton.IsEnabled = false;
        try
        {
            await AccountApi.SendMailCodeAsync(ApiClient.Shared, email);
            ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.code_sent_check"), isError: false);
            // After success the button stays disabled and the countdown takes over. It re-enables
            // the button when it reaches zero.
            StartCodeCountdown();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] sendMailCode error: {ex}");
            ShowMessage((ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.send_failed"), isError: true);
            // Re-enabled on failure because no countdown was started.
            if (_sendCodeButton != null) _sendCodeButton.IsEnabled = true;
        }
    }

    /// <summary>Binds the email with the received code. On success refresh current email.</summary>
    private async System.Threading.Tasks.Task OnBindEmailAsync(string email, string code, Button bindButton)
    {
        // Both inputs are checked before any request. The email rule is the same one used for
        // sending the code.
        if (!IsValidEmail(email))
        {
            ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.invalid_email"), isError: true);
            return;
        }
        if (string.IsNullOrEmpty(code))
        {
            ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.enter_code"), isError: true);
            return;
        }

        bindButton.IsEnabled = false;
        try
        {
            await AccountApi.BindEmailAsync(ApiClient.Shared, email, code);
            // The field is set from the local input rather than refetched. Render then draws the
            // bound card in place of the form.
            _email = email;
            Render();
            // Shown after Render, because Render replaces the message line that ShowMessage writes
            // to.
            ShowMessage(Prisalin.App.Platform.Loc.T("accsec.email_bound_ok"), isError: false);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] bindEmail error: {ex}");
            ShowMessage((ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.bind_failed"), isError: true);
            // Re-enabled only on failure. On success the button is discarded with the old form.
            bindButton.IsEnabled = true;
        }
    }

    /// <summary>Send-code cooldown: gray out for 60s, then restore.</summary>
    private void StartCodeCountdown()
    {
        // The countdown starts at 60, so the button reads "60s" at once, then "59s" after the
        // first tick.
        _codeCountdown = 60;
        UpdateSendCodeButton();
        // A new timer is created on each start. A timer still running from before is not stopped
        // here.
        _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _codeTimer.Tick += (_, _) =>
        {
            _codeCountdown--;
            // On the tick that reaches 0, the timer is stopped first, so the update below restores
            // the original label and enables the button.
            if (_codeCountdown <= 0) StopCodeTimer();
            UpdateSendCodeButton();
        };
        _codeTimer.Start();
    }

    /// <summary>
    /// Drives the button from _codeCountdown alone: a positive value shows the remaining seconds
    /// and disables it, and zero or less restores the label and enables it.
    /// </summary>
    private void UpdateSendCodeButton()
    {
        // Returns early when no email form has been built yet.
        if (_sendCodeButton == null) return;
        if (_codeCountdown > 0)
        {
            _sendCodeButton.IsEnabled = false;
            _sendCodeButton.Content = $"{_codeCountdown}s";
        }
        else
        {
            _sendCodeButton.IsEnabled = true;
            _sendCodeButton.Content = Prisalin.App.Platform.Loc.T("accsec.send_code");
        }
    }

    /// <summary>
    /// Also resets the countdown to 0, so a later UpdateSendCodeButton call re-enables the button.
    /// </summary>
    private void StopCodeTimer()
    {
        _codeTimer?.Stop();
        _codeTimer = null;
        _codeCountdown = 0;
    }

    // ---------------------------------------------------------------
    // Link Google
    // ---------------------------------------------------------------

    /// <summary>Link Google row: when linked, a green "linked" tag; otherwise
    /// a chevron, and clicking shows a hint message.</summary>
    private FrameworkElement GoogleRow()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A linked account gets a green text tag. An unlinked one gets the same chevron as other
        // navigation rows.
        if (_googleLinked)
        {
            var tag = new TextBlock
            {
                Text = Prisalin.App.Platform.Loc.T("accsec.linked"),
                FontSize = FontSizePreference.Scaled(13),
            };
            tag.Foreground = new SolidColorBrush(Color.FromArgb(255, 37, 165, 106)); // semantic.success
            stack.Children.Add(tag);
        }
        else
        {
            // Chevron, same as ChevronTrailing.
            stack.Children.Add(SettingsUi.Themed(new FontIcon
            {
                Glyph = "\uE76C",
                FontSize = 11,
            }, Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty, "TextSecondaryBrush"));
        }

        // The trailing stack goes into a standard settings row titled with the Google label.
        var content = SettingsUi.Row(Prisalin.App.Platform.Loc.T("accsec.link_google"), stack);
        if (_googleLinked)
        {
            // A linked row is plain content with no button, so clicking it does nothing.
            return SettingsUi.GroupCard(content);
        }

        // An unlinked row becomes a full-width transparent button, and its only action is an
        // informational message.
        var b = TransparentRowButton(content);
        b.Click += (_, _) => ShowMessage(Prisalin.App.Platform.Loc.T("win.accsec.link_google_desktop_hint"), isError: false);
        return SettingsUi.GroupCard(b);
    }

    // ---------------------------------------------------------------
    // Recovery lock
    // ---------------------------------------------------------------

    private FrameworkElement UnlockedCard()
    {
        // Two rows: lock for 1 day / 7 days.
        var one = TransparentRowButton(SettingsUi.Row(Prisalin.App.Platform.Loc.T("accsec.lock_1d"), ChevronTrailing()));
        // Each row passes its day count, 1 or 7, straight to the lock request.
        one.Click += async (_, _) => await OnLockAsync(1);
        var seven = TransparentRowButton(SettingsUi.Row(Prisalin.App.Platform.Loc.T("accsec.lock_7d"), ChevronTrailing()));
        seven.Click += async (_, _) => await OnLockAsync(7);
        return SettingsUi.GroupCard(one, seven);
    }

    /// <summary>
    /// The locked card shows the formatted end time in the warning color, plus a button that
    /// removes the lock.
    /// </summary>
    private FrameworkElement LockedCard()
    {
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(16) };
        var statusText = new TextBlock
        {
            Text = Prisalin.App.Platform.Loc.TF("win.accsec.locked_until", FormatUntil(_lockUntilMs)),
            FontSize = FontSizePreference.Scaled(14),
        };
        statusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 232, 138, 26)); // warning
        panel.Children.Add(statusText);

        var unlock = new Button
        {
            Content = Prisalin.App.Platform.Loc.T("accsec.unlock"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        unlock.Click += async (_, _) => await OnUnlockAsync(unlock);
        panel.Children.Add(unlock);

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
        SettingsUi.Themed(border, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        SettingsUi.Themed(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    /// <summary>
    /// Nothing is disabled while this request is pending; success rebuilds the page with the
    /// server's result.
    /// </summary>
    private async System.Threading.Tasks.Task OnLockAsync(int days)
    {
        try
        {
            RecoveryLockVo result = await AccountApi.RecoveryLockAsync(ApiClient.Shared, days);
            // A response without a locked flag is treated as locked, because the lock request just
            // succeeded. A missing end time becomes 0 and is shown as a dash.
            _locked      = result.locked ?? true;
            _lockUntilMs = result.untilEpochMs ?? 0L;
            Render();
            // The message includes the requested day count through the localized format string.
            ShowMessage(Prisalin.App.Platform.Loc.TF("win.accsec.lock_done_days", days), isError: false);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] lock({days}) error: {ex}");
            ShowMessage((ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.lock_failed"), isError: true);
        }
    }

    private async System.Threading.Tasks.Task OnUnlockAsync(Button unlock)
    {
        // Disabled during the request. On success Render discards this button, so only the failure
        // path turns it back on.
        unlock.IsEnabled = false;
        try
        {
            await AccountApi.RecoveryUnlockAsync(ApiClient.Shared);
            // Local state is cleared without refetching, so the page shows the unlocked card right
            // away.
            _locked      = false;
            _lockUntilMs = 0L;
            Render();
            ShowMessage(Prisalin.App.Platform.Loc.T("accsec.unlock_done"), isError: false);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AccountSecurityPage] unlock error: {ex}");
            ShowMessage((ex as Core.Network.ApiException)?.Message ?? Prisalin.App.Platform.Loc.T("win.accsec.unlock_failed"), isError: true);
            unlock.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------
    // helpers
    // ---------------------------------------------------------------

    private Button NavRow(string title, System.Action onClick)
    {
        // Wraps a parameterless action so any row can open something, such as the password dialog,
        // on click.
        var b = TransparentRowButton(SettingsUi.Row(title, ChevronTrailing()));
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The stretched alignment and zero padding let the row content span the full card width. The
    /// transparent background keeps the card's own fill visible.
    /// </summary>
    private static Button TransparentRowButton(FrameworkElement content)
    {
        return new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = content,
        };
    }

    /// <summary>
    /// The trailing chevron glyph uses the secondary text brush, matching the chevron built in
    /// GoogleRow.
    /// </summary>
    private FontIcon ChevronTrailing() => SettingsUi.Themed(new FontIcon
    {
        Glyph = "\uE76C",
        FontSize = 11,
    }, Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty, "TextSecondaryBrush");

    /// <summary>
    /// The top margin sets the spacing above the hint: 2 under the page header and 6 under each
    /// section card.
    /// </summary>
    private TextBlock HintText(string text, double top)
    {
        return SettingsUi.Themed(new TextBlock
        {
            Text = text,
            FontSize = FontSizePreference.Scaled(12),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, top, 4, 0),
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }

    /// <summary>
    /// Does nothing when no message line exists yet. Each message replaces the previous text and
    /// color.
    /// </summary>
    private void ShowMessage(string text, bool isError)
    {
        if (_msg == null) return;
        _msg.Text = text;
        _msg.Foreground = new SolidColorBrush(isError
            ? Color.FromArgb(255, 239, 68, 68)    // semantic.danger
            : Color.FromArgb(255, 37, 165, 106)); // semantic.success
        _msg.Visibility = Visibility.Visible;
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        return email.Contains('@') && email.Contains('.')
            && email.IndexOf('@') > 0
            && email.LastIndexOf('.') > email.IndexOf('@');
    }

    private static string FormatUntil(long epochMs)
    {
        // Zero or a negative value means there is no known end time, so a dash is shown.
        if (epochMs <= 0L) return "—";
        try
        {
            // The value is converted to the device's local time zone before formatting as
            // month-day hour:minute, with no year.
            DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime();
            return dt.ToString("MM-dd HH:mm");
        }
        catch
        {
            // FromUnixTimeMilliseconds throws for values outside the range DateTimeOffset
            // supports, so those also show the dash instead of failing the render.
            return "—";
        }
    }

    /// <summary>
    /// Collapses all three panels and then shows the requested one, so exactly one is visible
    /// whichever panel is passed.
    /// </summary>
    private void ShowState(FrameworkElement visible)
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility   = Visibility.Collapsed;
        ContentRoot.Visibility  = Visibility.Collapsed;
        visible.Visibility      = Visibility.Visible;
    }
}
