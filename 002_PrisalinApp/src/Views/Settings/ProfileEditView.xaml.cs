/*
 * Code-behind for a profile editing control that copies the state of two view models into its
 * named controls and passes button clicks on to their commands. ProfileEditViewModel covers
 * loading, saving, avatar upload and account deletion. ContactBindViewModel covers the phone/email
 * bind overlay and its captcha. Change notifications from both are moved onto the UI thread and
 * then routed by property name to small Apply* methods, each of which recomputes one area from the
 * current view-model values. The host learns outcomes through events; deletion takes two steps, in
 * which DeleteAccountRequested is raised first and the host then calls ConfirmDeleteAccountAsync
 * with a XamlRoot.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace Prisalin.App.Views.Settings
{
    /// <summary>个人资料编辑页：头像、昵称、性别、签名的编辑保存，手机号 / 邮箱绑定与注销账号。</summary>
    public sealed partial class ProfileEditView : UserControl
    {
        /// <summary>保证 <see cref="BeginLoad"/> 只触发一次加载。</summary>
        private bool _startedOnce;

        /// <summary>编辑页挂载后自动触发一次加载；重复调用直接忽略。</summary>
        public async void BeginLoad()
        {
            // OnLoaded calls this every time the control enters the visual tree, so without the
            // flag each re-attach would reload the profile and discard the user's edits.
            if (_startedOnce)
            {
                return;
            }
            // The flag is set before the await, so a second call made while the first load is
            // still running also returns at once. It is never reset, so a failed load can only be
            // repeated through RetryLoadCommand in OnRetryLoadClick.
            _startedOnce = true;
            try
            {
                // This method is async void, so an exception escaping here would reach the
                // dispatcher unobserved; it is caught and logged instead.
                await ViewModel.LoadCommand.ExecuteAsync(null);
            }
            catch (Exception loadEx)
            {
                Console.WriteLine($"[ProfileEditView] load error: {loadEx}");
            }
        }

        /// <summary>保存成功：请求关闭编辑面板。</summary>
        public event EventHandler SaveCompleted;

        /// <summary>取消（页内顶栏取消按钮）。</summary>
        public event EventHandler Cancelled;

        /// <summary>账号已注销成功：通知承载面板关闭。</summary>
        public event EventHandler AccountDeleted;

        /// <summary>点了注销账号：承载面板先关闭自己，再调 <see cref="ConfirmDeleteAccountAsync"/>。</summary>
        public event EventHandler DeleteAccountRequested;
        /// <summary>
        /// Blocks a second avatar pick while the file picker is open or the file is being read,
        /// which is before UploadingAvatar turns true and hides the pick button.
        /// </summary>
        private bool _picking;

        /// <summary>编辑页状态 ViewModel；页面生命周期内复用同一实例。</summary>
        public ProfileEditViewModel ViewModel { get; } = new ProfileEditViewModel();

        /// <summary>绑定手机号/邮箱向导：验证码输入 + 图形验证码。</summary>
        public ContactBindViewModel BindViewModel { get; } = new ContactBindViewModel();

        public ProfileEditView()
        {
            // InitializeComponent must run first because ApplyStaticText and the Apply* methods
            // write to the named controls it creates.
            this.InitializeComponent();
            ApplyStaticText();
            // Handlers are attached here and again in OnLoaded, so notifications raised before the
            // first Loaded are not lost.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            BindViewModel.PropertyChanged += OnBindViewModelPropertyChanged;
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void ApplyStaticText()
        {
            // Static labels come from Loc.T keys. LoadErrorText gets a generic caption here, and
            // ApplyLoadingState later replaces it with the actual load error message.
            CancelButton.Content = Loc.T("common.cancel");
            TitleText.Text = Loc.T("profile.nav");
            SaveButton.Content = Loc.T("profile.save");
            LoadingText.Text = Loc.T("common.loading");
            LoadErrorText.Text = Loc.T("win.profile.load_failed");
            LoadErrorRetry.Content = Loc.T("common.retry");
            TapChangeAvatarText.Text = Loc.T("win.profile.tap_change_avatar");
            UserNameLabel.Text = Loc.T("win.profile.username_label");
            CompanyLabel.Text = Loc.T("win.profile.company_label");
            RealnameLabel.Text = Loc.T("realname.nav");
            NickNameLabel.Text = Loc.T("contacts.nickname_label");
            NickNameBox.PlaceholderText = Loc.T("win.profile.nickname_placeholder");
            SexLabel.Text = Loc.T("profile.gender_section");
            SexMaleItem.Content = Loc.T("profile.gender_male");
            SexFemaleItem.Content = Loc.T("profile.gender_female");
            SexSecretItem.Content = Loc.T("profile.gender_secret");
            SignatureLabel.Text = Loc.T("contacts.signature_label");
            SignatureBox.PlaceholderText = Loc.T("win.profile.signature_placeholder");
            PhoneLabel.Text = Loc.T("win.profile.phone_label");
            EmailLabel.Text = Loc.T("win.profile.email_label");
            DeleteAccountText.Text = Loc.T("settings.delete_account");
            DeleteHintText.Text = Loc.T("win.profile.delete_hint");
            BindCodeBox.PlaceholderText = Loc.T("accsec.code_placeholder");
            BindCancelButton.Content = Loc.T("common.cancel");
            BindConfirmButton.Content = Loc.T("accsec.bind");
            CaptchaTitleText.Text = Loc.T("win.profile.captcha_title");
            CaptchaRefreshHintText.Text = Loc.T("win.profile.captcha_refresh_hint");
            CaptchaCodeBox.PlaceholderText = Loc.T("win.profile.captcha_placeholder");
            CaptchaCancelButton.Content = Loc.T("common.cancel");
            CaptchaConfirmButton.Content = Loc.T("common.confirm");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing a handler before adding it leaves exactly one subscription, even though the
            // constructor already added one and Loaded can fire many times.
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            BindViewModel.PropertyChanged -= OnBindViewModelPropertyChanged;
            BindViewModel.PropertyChanged += OnBindViewModelPropertyChanged;

            try
            {
                // Every area is synced at once rather than waiting for the next notification, so
                // the first render matches whatever the view models already hold.
                ApplyAllVisualState();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] apply visual state error: {ex}");
            }

            BeginLoad();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        // ---------------------------------------------------------------- ViewModel 绑定

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Notifications can arrive off the UI thread, for example after an awaited command.
            // Those are queued onto the control's DispatcherQueue; with no queue, the handler runs
            // inline.
            var dq = DispatcherQueue;
            if (dq != null && dq.HasThreadAccess)
            {
                HandleVmChange(e.PropertyName);
            }
            else if (dq != null)
            {
                dq.TryEnqueue(() => HandleVmChange(e.PropertyName));
            }
            else
            {
                HandleVmChange(e.PropertyName);
            }
        }

        private void HandleVmChange(string propertyName)
        {
            try
            {
                // Property names not listed here are ignored. Loading and LoadErrorMessage refresh
                // three areas because they switch the form on or off and also affect whether
                // saving is allowed.
                switch (propertyName)
                {
                    case nameof(ViewModel.Loading):
                    case nameof(ViewModel.LoadErrorMessage):
                        ApplyLoadingState();
                        ApplyDisplayFields();
                        ApplySaveEnabled();
                        break;
                    case nameof(ViewModel.Saving):
                        ApplySaveEnabled();
                        break;
                    case nameof(ViewModel.UploadingAvatar):
                        ApplyUploadingState();
                        ApplySaveEnabled();
                        break;
                    case nameof(ViewModel.DeletingAccount):
                        ApplyDeletingState();
                        ApplySaveEnabled();
                        break;
                    // NickName is grouped with the images because the avatar control shows the
                    // nickname as its name.
                    case nameof(ViewModel.HeadImage):
                    case nameof(ViewModel.HeadImageThumb):
                    case nameof(ViewModel.NickName):
                        ApplyAvatarPreview();
                        break;
                    case nameof(ViewModel.UserName):
                    case nameof(ViewModel.CompanyName):
                    case nameof(ViewModel.Phone):
                    case nameof(ViewModel.Email):
                    case nameof(ViewModel.AuthStatus):
                        ApplyDisplayFields();
                        break;
                    case nameof(ViewModel.SavedAndClose):
                        // Only a change to true raises SaveCompleted; setting the flag back to
                        // false does nothing here.
                        if (ViewModel.SavedAndClose)
                        {
                            SaveCompleted?.Invoke(this, EventArgs.Empty);
                        }
                        break;
                    case nameof(ViewModel.DidDeleteAccount):
                        if (ViewModel.DidDeleteAccount)
                        {
                            AccountDeleted?.Invoke(this, EventArgs.Empty);
                        }
                        break;
                    case nameof(ViewModel.ErrorMessage):
                        // ShowActionError consumes the message, so each error is shown once in the
                        // action bar.
                        ShowActionError();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] vm change error: {ex}");
            }
        }

        private void ApplyAllVisualState()
        {
            // Each Apply* call reads only view-model state, so the order here does not change the
            // result; together they cover every area HandleVmChange updates.
            ApplyLoadingState();
            ApplyUploadingState();
            ApplyDeletingState();
            ApplyAvatarPreview();
            ApplyDisplayFields();
            ApplySaveEnabled();
        }

        private void ApplyLoadingState()
        {
            bool loading = ViewModel.Loading;
            // The three areas cannot show at the same time. While loading, only LoadingPanel
            // shows. When loading has stopped and a message exists, only the error panel shows.
            // Otherwise only the form shows. Example: Loading=false with LoadErrorMessage
            // "timeout" shows the error panel with that text and collapses FormScroll.
            bool loadError = !loading && !string.IsNullOrEmpty(ViewModel.LoadErrorMessage);
            LoadingRing.IsActive = loading;
            LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            LoadErrorPanel.Visibility = loadError ? Visibility.Visible : Visibility.Collapsed;
            if (loadError)
            {
                LoadErrorText.Text = ViewModel.LoadErrorMessage;
            }
            FormScroll.Visibility = (!loading && !loadError) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyUploadingState()
        {
            bool uploading = ViewModel.UploadingAvatar;
            AvatarUploadingRing.IsActive = uploading;
            AvatarUploadingOverlay.Visibility = uploading ? Visibility.Visible : Visibility.Collapsed;
            // The pick button is hidden during an upload, and OnPickAvatarClick also checks
            // UploadingAvatar.
            PickAvatarButton.Visibility = uploading ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyAvatarPreview()
        {
            // The thumbnail is preferred, and the full image is used only when the thumbnail is
            // null; an empty thumbnail string is still passed through as is.
            EditAvatar.Url = ViewModel.HeadImageThumb ?? ViewModel.HeadImage;
            // An empty or null nickname falls back to the localized "me" caption.
            EditAvatar.Name = string.IsNullOrEmpty(ViewModel.NickName) ? Loc.T("win.shell.me") : ViewModel.NickName;
        }

        private void ApplyDisplayFields()
        {
            // An empty user name is shown as an em dash rather than a blank cell.
            UserNameValue.Text = string.IsNullOrEmpty(ViewModel.UserName) ? "—" : ViewModel.UserName;

            bool hasCompany = !string.IsNullOrEmpty(ViewModel.CompanyName);
            // The company row and its divider are collapsed together, so no stray separator is
            // left when there is no company.
            CompanyRow.Visibility = hasCompany ? Visibility.Visible : Visibility.Collapsed;
            CompanyDivider.Visibility = hasCompany ? Visibility.Visible : Visibility.Collapsed;
            if (hasCompany)
            {
                CompanyValue.Text = ViewModel.CompanyName;
            }

            // 实名状态：只读展示，未知状态码按「未实名」处理。
            RealnameValue.Text = RealnameStatusLabel(ViewModel.AuthStatus);

            bool hasPhone = !string.IsNullOrEmpty(ViewModel.Phone);
            // An unbound contact shows the "not bound" text, a chevron and an enabled row that
            // opens the bind wizard. A bound contact shows its value in a disabled row with no
            // chevron, because this page has no way to rebind.
            PhoneValue.Text = hasPhone ? ViewModel.Phone : Loc.T("win.profile.not_bound");
            PhoneChevron.Visibility = hasPhone ? Visibility.Collapsed : Visibility.Visible;
            PhoneRow.IsEnabled = !hasPhone;

            bool hasEmail = !string.IsNullOrEmpty(ViewModel.Email);
            EmailValue.Text = hasEmail ? ViewModel.Email : Loc.T("win.profile.not_bound");
            EmailChevron.Visibility = hasEmail ? Visibility.Collapsed : Visibility.Visible;
            EmailRow.IsEnabled = !hasEmail;
        }

        private void OnBindPhoneClick(object sender, RoutedEventArgs e)
        {
            // The handler repeats the bound check itself, so it does not depend on the row's
            // IsEnabled state alone.
            if (!string.IsNullOrEmpty(ViewModel.Phone))
            {
                return;
            }
            // Open only changes wizard state; the overlay appears once the IsOpen notification
            // reaches HandleBindVmChange.
            BindViewModel.Open(BindKind.Phone);
        }

        private void OnBindEmailClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ViewModel.Email))
            {
                return;
            }
            BindViewModel.Open(BindKind.Email);
        }

        private void OnBindViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var dq = DispatcherQueue;
            if (dq != null && dq.HasThreadAccess)
            {
                HandleBindVmChange(e.PropertyName);
            }
            else if (dq != null)
            {
                dq.TryEnqueue(() => HandleBindVmChange(e.PropertyName));
            }
            else
            {
                HandleBindVmChange(e.PropertyName);
            }
        }

        /// <summary>
        /// This is async void because the captcha decode is awaited; the try/catch keeps exceptions
        /// from reaching the dispatcher.
        /// </summary>
        private async void HandleBindVmChange(string propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    case nameof(BindViewModel.IsOpen):
                        BindOverlay.Visibility = BindViewModel.IsOpen ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case nameof(BindViewModel.CaptchaVisible):
                        CaptchaPanel.Visibility = BindViewModel.CaptchaVisible ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case nameof(BindViewModel.CaptchaLoading):
                        CaptchaRing.IsActive = BindViewModel.CaptchaLoading;
                        CaptchaRing.Visibility = BindViewModel.CaptchaLoading ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case nameof(BindViewModel.CaptchaImage):
                        // The image is set only after decoding finishes, so a quick refresh of the
                        // captcha can overlap an earlier decode.
                        await SetCaptchaImageAsync(BindViewModel.CaptchaImage);
                        break;
                    case nameof(BindViewModel.ErrorMessage):
                        ShowBindError();
                        break;
                    case nameof(BindViewModel.Bound):
                        if (BindViewModel.Bound)
                        {
                            OnContactBound();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] bind vm change error: {ex}");
            }
        }

        private void ShowBindError()
        {
            string msg = BindViewModel.ErrorMessage;
            // Unlike ShowActionError, an empty message here closes the bind error bar, which hides
            // a stale error once the wizard state clears it.
            if (string.IsNullOrEmpty(msg))
            {
                BindErrorBar.IsOpen = false;
                return;
            }
            // The error is consumed before display, so the same message is not shown again on a
            // later notification.
            BindViewModel.ConsumeError();
            BindErrorBar.Severity = InfoBarSeverity.Error;
            BindErrorBar.Title = "";
            BindErrorBar.Message = msg;
            BindErrorBar.IsOpen = true;
        }

        private void OnContactBound()
        {
            // 绑定成功：关闭向导，用输入值刷新展示并提示成功。
            string value = BindViewModel.Input.Trim();
            // Input and IsPhone are read before CloseCommand runs, so the values used are the ones
            // present when binding succeeded, whatever closing does to the wizard.
            bool phone = BindViewModel.IsPhone;
            BindViewModel.CloseCommand.Execute(null);
            // The bound value is written into the edit view model rather than reloaded from the
            // server; the row refreshes through the Phone/Email case of HandleVmChange when that
            // property notifies.
            if (phone)
            {
                ViewModel.Phone = value;
            }
            else
            {
                ViewModel.Email = value;
            }
            // The action bar is reused with Success severity, so its title and message replace any
            // error still shown there.
            ActionErrorBar.Severity = InfoBarSeverity.Success;
            ActionErrorBar.Title = Loc.T("win.profile.bind_success_title");
            ActionErrorBar.Message = phone ? Loc.T("win.profile.phone_bound_ok") : Loc.T("accsec.email_bound_ok");
            ActionErrorBar.IsOpen = true;
        }

        /// <summary>base64 编码的验证码 PNG → BitmapImage。空串清空图片。</summary>
        private async Task SetCaptchaImageAsync(string base64)
        {
            // A null or empty string clears the captcha image.
            if (string.IsNullOrEmpty(base64))
            {
                CaptchaImageControl.Source = null;
                return;
            }
            try
            {
                // FromBase64String throws FormatException on malformed input. The catch only logs
                // it, so the previous captcha image stays in place.
                byte[] bytes = System.Convert.FromBase64String(base64);
                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                using (var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    await ms.WriteAsync(bytes.AsBuffer());
                    // Seek(0) rewinds to the start after the write, which leaves the position at
                    // the end; without it SetSourceAsync would read no data. The stream is
                    // disposed only after the decode has been awaited.
                    ms.Seek(0);
                    await bitmap.SetSourceAsync(ms);
                }
                CaptchaImageControl.Source = bitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] captcha image decode error: {ex}");
            }
        }

        /// <summary>实名状态展示：任何未知状态码均按「未实名」处理。</summary>
        private static string RealnameStatusLabel(int? status)
        {
            // The mapping covers 1 (reviewing), 2 (verified) and 3 (rejected). Null, 0 and any
            // other value fall through to "not verified"; for example, null shows "not verified"
            // and 2 shows "verified".
            return status switch
            {
                1 => Loc.T("realname.status_reviewing"),
                2 => Loc.T("realname.status_verified"),
                3 => Loc.T("win.realname.status_rejected"),
                _ => Loc.T("win.realname.not_verified")
            };
        }
        private void ApplyDeletingState()
        {
            bool deleting = ViewModel.DeletingAccount;
            // While deletion runs, the spinner shows and the delete button is disabled, which
            // matches the early return in ConfirmDeleteAccountAsync.
            DeleteAccountRing.IsActive = deleting;
            DeleteAccountRing.Visibility = deleting ? Visibility.Visible : Visibility.Collapsed;
            DeleteAccountButton.IsEnabled = !deleting;
        }

        private void ApplySaveEnabled()
        {
            // Saving is allowed only when no load, save, upload or deletion is running. Example:
            // with UploadingAvatar true and all other flags false, the button stays disabled until
            // the upload finishes.
            SaveButton.IsEnabled = !ViewModel.Loading
                && !ViewModel.Saving
                && !ViewModel.UploadingAvatar
                && !ViewModel.DeletingAccount;
        }

        private void ShowActionError()
        {
            string msg = ViewModel.ErrorMessage;
            // An empty message leaves the bar as it is, so a success banner from OnContactBound is
            // not closed by a later cleared error.
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }
            // The message is consumed first, so one error is shown once even if ErrorMessage is
            // set again to the same text.
            ViewModel.ConsumeError();
            ActionErrorBar.Severity = InfoBarSeverity.Error;
            ActionErrorBar.Title = Loc.T("win.profile.error_title");
            ActionErrorBar.Message = msg;
            ActionErrorBar.IsOpen = true;
        }

        // ---------------------------------------------------------------- 交互

        private async void OnRetryLoadClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The load error panel's retry button runs here; the resulting Loading and
                // LoadErrorMessage notifications bring the panels back in line.
                await ViewModel.RetryLoadCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] retry load error: {ex}");
            }
        }

        private async void OnPickAvatarClick(object sender, RoutedEventArgs e)
        {
            // Either guard is enough to ignore the click, which prevents two pickers or an upload
            // started during another upload.
            if (_picking || ViewModel.UploadingAvatar)
            {
                return;
            }
            _picking = true;
            try
            {
                var picker = new FileOpenPicker
                {
                    ViewMode = PickerViewMode.Thumbnail,
                    SuggestedStartLocation = PickerLocationId.PicturesLibrary
                };
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");

                // WinUI 3 必须用 WindowNative.GetWindowHandle 传 HWND，不能传别的对象。
                var win = App.MainWindow;
                if (win != null)
                {
                    // When App.MainWindow is null, the picker is shown without a window handle.
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(win));
                }

                var file = await picker.PickSingleFileAsync();
                // PickSingleFileAsync returns null when the user cancels the picker.
                if (file == null)
                {
                    return;
                }

                // The whole file is read into memory. An empty file is logged and skipped, so the
                // upload command never receives zero bytes.
                byte[] bytes = (await Windows.Storage.FileIO.ReadBufferAsync(file)).ToArray();
                if (bytes.Length == 0)
                {
                    Console.WriteLine("[ProfileEditView] picked file empty");
                    return;
                }
                await ViewModel.UploadAvatarCommand.ExecuteAsync(bytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] pick avatar error: {ex}");
            }
            finally
            {
                // The finally block resets the guard on every exit path, including cancel, an
                // empty file and exceptions.
                _picking = false;
            }
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // SaveCompleted is raised when SavedAndClose turns true in HandleVmChange, not
                // here, so a failed save keeps the editor open.
                await ViewModel.SaveCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] save error: {ex}");
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancelling raises the event and leaves the view model as it is, so unsaved edits are
            // not saved.
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        // WinUI shows one ContentDialog at a time and this editor sits in one, so the host closes
        // it before the confirmation below is shown.
        private void OnDeleteAccountClick(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted here; the actual deletion happens only when the host calls
            // ConfirmDeleteAccountAsync.
            DeleteAccountRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>二次确认后注销；返回账号是否已注销。</summary>
        public async Task<bool> ConfirmDeleteAccountAsync(XamlRoot root)
        {
            // A second request while a deletion is still running returns false without showing
            // another dialog.
            if (ViewModel.DeletingAccount)
            {
                return false;
            }
            try
            {
                // 二次确认
                var confirm = new ContentDialog
                {
                    Title = Loc.T("win.profile.delete_dialog_title"),
                    Content = Loc.T("win.profile.delete_dialog_body"),
                    PrimaryButtonText = Loc.T("settings.delete_account_confirm"),
                    CloseButtonText = Loc.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                // In WinUI 3 desktop apps a ContentDialog needs a XamlRoot before ShowAsync. The
                // caller passes one in because this editor's own dialog has already been closed.
                confirm.XamlRoot = root;
                var result = await confirm.ShowAsync();
                // Close, Escape and any other result besides Primary cancel without deleting;
                // Close is also the default button.
                if (result != ContentDialogResult.Primary)
                {
                    return false;
                }
                await ViewModel.DeleteAccountCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProfileEditView] delete account error: {ex}");
            }
            // The result is read from the view model, so a failed or thrown deletion returns
            // whatever DidDeleteAccount already holds. On success the host also gets
            // AccountDeleted through HandleVmChange.
            return ViewModel.DidDeleteAccount;
        }
    }
}
