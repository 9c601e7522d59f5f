/*
 * Shows one contact's profile page and relays the user's actions on it to a
 * ContactDetailViewModel. The view model is started once, on whichever of Loaded or OnNavigatedTo
 * runs first, and stopped on Unloaded. Its property changes are moved onto the UI thread and
 * mapped to a few refresh methods, each of which rewrites the visibility and text of one group of
 * controls. Chat and call requests are raised as events carrying a ContactChatTarget, so the
 * hosting container decides where to navigate. Changes to the friendship, such as block, clear,
 * delete and remark, are confirmed in a ContentDialog before the matching view model command runs.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.App.Views;
using Prisalin.Core.Ai;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.Contacts
{
    public sealed partial class ContactDetailPage : Page
    {
        /// <summary>
        /// Contact id passed to the view model, checked against the assistant registry, and copied
        /// into every chat target and report.
        /// </summary>
        private readonly long _contactId;
        /// <summary>
        /// Shared guard for OnLoaded and OnNavigatedTo, so the view model is started once no matter
        /// which event fires first or whether both fire.
        /// </summary>
        private bool _startedOnce;
        /// <summary>
        /// True only while UpdateTogglesFromVm is writing the switches, so the Toggled handlers can
        /// tell programmatic writes from user flips.
        /// </summary>
        private bool _suppressToggles;
        /// <summary>
        /// Ensures at most one background load of the assistant registry is started per page
        /// instance.
        /// </summary>
        private bool _assistantEnsureTried;

        public ContactDetailViewModel ViewModel { get; }

        /// <summary>用户点击“发消息”时触发。监听此事件的容器应导航到聊天会话页。</summary>
        public event EventHandler<ContactChatTarget>? SendMessageRequested;
        /// <summary>用户点击“语音通话”时触发。监听此事件的容器应导航到音视频通话页（音频模式）。</summary>
        public event EventHandler<ContactChatTarget>? VoiceCallRequested;
        /// <summary>用户点击“视频通话”时触发。监听此事件的容器应导航到音视频通话页（视频模式）。</summary>
        public event EventHandler<ContactChatTarget>? VideoCallRequested;
        /// <summary>删除好友成功后触发，容器需关闭本页。</summary>
        public event EventHandler? Dismissed;

        /// <summary>是否显示返回按钮。</summary>
        public bool ShowBackButton { get; set; } = true;
        /// <summary>用户请求返回上一页时触发。</summary>
        public event EventHandler? BackRequested;

        /// <summary>
        /// The optional initial record is handed to the view model, which may let it show data
        /// before Start fetches more. Labels are localized in code rather than in markup.
        /// </summary>
        public ContactDetailPage(long contactId, FriendRecord? initial = null)
        {
            _contactId = contactId;
            ViewModel = new ContactDetailViewModel(contactId, initial);
            this.InitializeComponent();

            LoadingText.Text = Loc.T("win.contacts.loading_profile");
            ToolTipService.SetToolTip(BackButton, Loc.T("common.back"));

            SendMessageText.Text = Loc.T("contacts.send_message");
            VoiceCallText.Text = Loc.T("win.contacts.voice_call");
            VideoCallText.Text = Loc.T("win.contacts.video_call");
            AddFriendLabel.Text = Loc.T("contacts.add_nav");
            AppliedText.Text = Loc.T("win.contacts.applied_sent");
            SignatureLabel.Text = Loc.T("contacts.signature_label");
            SexLabel.Text = Loc.T("contacts.sex_label");
            CompanyLabel.Text = Loc.T("contacts.company_label");
            RemarkLabel.Text = Loc.T("contacts.remark_label");
            MuteLabel.Text = Loc.T("contacts.mute_label");
            PinLabel.Text = Loc.T("win.contacts.pin_chat");
            ClearHistoryLabel.Text = Loc.T("contacts.clear_history");
            ReportLabel.Text = Loc.T("group.report");
            DeleteFriendLabel.Text = Loc.T("contacts.delete_friend");
            ErrorBar.Title = Loc.T("contacts.operation_failed");

            // Subscribed only after InitializeComponent, because the handler writes to named
            // controls that do not exist before it.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_startedOnce) return;
            _startedOnce = true;
            try
            {
                // After Start, every section is refreshed at once, because the view model may
                // already hold values that it will not announce again through PropertyChanged.
                ViewModel.Start();
                UpdateLoadedVisibility();
                UpdateRows();
                // ShowBackButton is read only here, so it must be set before the page starts;
                // changing it later has no effect on the button.
                BackButton.Visibility = ShowBackButton ? Visibility.Visible : Visibility.Collapsed;
                UpdateAddFriendCard();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] start error: {ex}");
            }
        }

        /// <summary>
        /// Covers hosting inside a Frame, where navigation can come before Loaded; the body matches
        /// OnLoaded and is guarded by the same flag.
        /// </summary>
        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (_startedOnce) return;
            _startedOnce = true;
            try
            {
                ViewModel.Start();
                UpdateLoadedVisibility();
                UpdateRows();
                BackButton.Visibility = ShowBackButton ? Visibility.Visible : Visibility.Collapsed;
                UpdateAddFriendCard();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] start(nav) error: {ex}");
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stop runs on every Unloaded, and a failure is only logged so that teardown is
                // not interrupted.
                ViewModel.Stop();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] stop error: {ex}");
            }
        }

        #region ViewModel binding

        /// <summary>
        /// PropertyChanged may be raised off the UI thread, and XAML controls may only be touched
        /// on their own dispatcher thread, so other callers are queued onto it.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (DispatcherQueue.HasThreadAccess)
            {
                HandleVmChange(e.PropertyName);
            }
            else
            {
                DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
            }
        }

        /// <summary>
        /// Maps each property to the smallest refresh that shows it. Names not listed, including a
        /// null name, are ignored, so a new view model property needs a case here before the page
        /// reacts to it.
        /// </summary>
        private void HandleVmChange(string? propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    case nameof(ContactDetailViewModel.Loaded):
                    case nameof(ContactDetailViewModel.Friend):
                    case nameof(ContactDetailViewModel.IsSelf):
                        // Loaded, Friend and IsSelf decide which cards exist, so both visibility
                        // and row contents are recomputed.
                        UpdateLoadedVisibility();
                        UpdateRows();
                        break;
                    case nameof(ContactDetailViewModel.FallbackUser):
                    case nameof(ContactDetailViewModel.OriginNickName):
                    case nameof(ContactDetailViewModel.OnlineText):
                    case nameof(ContactDetailViewModel.RemarkText):
                    case nameof(ContactDetailViewModel.CompanyText):
                    case nameof(ContactDetailViewModel.IsDnd):
                    case nameof(ContactDetailViewModel.IsTop):
                        UpdateRows();
                        break;
                    case nameof(ContactDetailViewModel.IsStranger):
                    case nameof(ContactDetailViewModel.Applied):
                        UpdateAddFriendCard();
                        break;
                    case nameof(ContactDetailViewModel.IsBlocked):
                        UpdateBlockRow();
                        break;
                    case nameof(ContactDetailViewModel.ErrorMessage):
                        UpdateErrorBar();
                        break;
                    case nameof(ContactDetailViewModel.Dismissed):
                        // Raised only when the flag becomes true; a change back to false never
                        // closes the host.
                        if (ViewModel.Dismissed) Dismissed?.Invoke(this, EventArgs.Empty);
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] vm change error: {ex}");
            }
        }

        /// <summary>
        /// Examples: a friend who is not self and not an assistant shows every card plus both call
        /// buttons. Self hides the profile card and, since isFriend is false, also hides the
        /// friend-only cards. A stranger (Friend null) keeps only the profile card.
        /// </summary>
        private void UpdateLoadedVisibility()
        {
            var loaded = ViewModel.Loaded;
            LoadingState.Visibility = loaded ? Visibility.Collapsed : Visibility.Visible;
            LoadedContent.Visibility = loaded ? Visibility.Visible : Visibility.Collapsed;

            var isSelf = ViewModel.IsSelf;
            var isFriend = ViewModel.Friend != null && !isSelf;
            ProfileInfoCard.Visibility = isSelf ? Visibility.Collapsed : Visibility.Visible;

            var isAssistant = AiAssistantRegistry.IsAssistant(_contactId);
            // Call buttons also require that the contact is not an AI assistant, which depends on
            // the registry having been loaded.
            var showCall = isFriend && !isAssistant;
            VoiceCallButton.Visibility = showCall ? Visibility.Visible : Visibility.Collapsed;
            VideoCallButton.Visibility = showCall ? Visibility.Visible : Visibility.Collapsed;
            FriendPrefCard.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;
            HistoryCard.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;
            DangerCard.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;

            // The load is started only for a friend, only once, and only while the registry
            // reports no data; it is fire-and-forget because errors are caught inside.
            if (isFriend && !_assistantEnsureTried && !AiAssistantRegistry.HasData)
            {
                _assistantEnsureTried = true;
                _ = EnsureAssistantThenRefreshAsync();
            }
        }

        /// <summary>助手注册表首次拉取是异步的：拉取完成后重新刷新可见性，
        /// 以便对 AI 助手隐藏通话按钮。</summary>
        private async Task EnsureAssistantThenRefreshAsync()
        {
            try
            {
                await AiAssistantRegistry.EnsureLoadedAsync();
                // The continuation after the await may run off the UI thread, so the refresh is
                // queued to the dispatcher when needed.
                if (DispatcherQueue.HasThreadAccess)
                {
                    UpdateLoadedVisibility();
                }
                else
                {
                    DispatcherQueue.TryEnqueue(UpdateLoadedVisibility);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] ensure assistant flag error: {ex}");
            }
        }

        /// <summary>
        /// Each optional field (nickname, online status, company) is hidden when its value is null
        /// or empty, instead of showing a blank line.
        /// </summary>
        private void UpdateRows()
        {
            var nick = ViewModel.OriginNickName;
            if (string.IsNullOrEmpty(nick))
            {
                NickText.Visibility = Visibility.Collapsed;
            }
            else
            {
                NickText.Text = Loc.TF("win.contacts.nick_prefix", nick);
                NickText.Visibility = Visibility.Visible;
            }

            var online = ViewModel.OnlineText;
            if (string.IsNullOrEmpty(online))
            {
                OnlineText.Visibility = Visibility.Collapsed;
            }
            else
            {
                OnlineText.Text = online;
                OnlineText.Visibility = Visibility.Visible;
            }

            var company = ViewModel.CompanyText;
            if (string.IsNullOrEmpty(company))
            {
                // The divider is hidden together with the company row, so no stray separator is
                // left behind.
                CompanyRow.Visibility = Visibility.Collapsed;
                CompanyDivider.Visibility = Visibility.Collapsed;
            }
            else
            {
                CompanyValue.Text = company;
                CompanyRow.Visibility = Visibility.Visible;
                CompanyDivider.Visibility = Visibility.Visible;
            }

            var remark = ViewModel.RemarkText;
            // An empty remark shows a localized placeholder in the secondary brush, and a set
            // remark shows in the primary brush. If the resource is missing or is not a Brush, the
            // previous foreground is kept.
            var remarkBrushKey = string.IsNullOrEmpty(remark) ? "TextSecondaryBrush" : "TextPrimaryBrush";
            RemarkValue.Text = string.IsNullOrEmpty(remark) ? Loc.T("win.contacts.remark_unset") : remark;
            if (Application.Current.Resources.TryGetValue(remarkBrushKey, out var resource) && resource is Brush brush)
            {
                RemarkValue.Foreground = brush;
            }

            // Refreshing the rows also resyncs both switches and the block label, which is how
            // IsDnd and IsTop changes reach the UI.
            UpdateTogglesFromVm();
            UpdateBlockRow();
        }

        private void UpdateTogglesFromVm()
        {
            // The finally block clears the flag even if a setter throws, so later user flips are
            // never silently ignored.
            _suppressToggles = true;
            try
            {
                DndToggle.IsOn = ViewModel.IsDnd;
                TopToggle.IsOn = ViewModel.IsTop;
            }
            finally
            {
                _suppressToggles = false;
            }
        }

        private void UpdateBlockRow()
        {
            BlockText.Text = ViewModel.IsBlocked
                ? Loc.T("win.contacts.blacklist_remove")
                : Loc.T("contacts.blacklist");
        }

        /// <summary>
        /// Three states: not a stranger hides the card; a stranger who has not applied sees the add
        /// button; a stranger who has applied sees the sent notice instead.
        /// </summary>
        private void UpdateAddFriendCard()
        {
            var show = ViewModel.IsStranger;
            var applied = ViewModel.Applied;
            AddFriendCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AddFriendButton.Visibility = show && !applied ? Visibility.Visible : Visibility.Collapsed;
            AppliedText.Visibility = show && applied ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A null or empty message closes the bar; otherwise the message is set before the bar
        /// opens so it never shows stale text.
        /// </summary>
        private void UpdateErrorBar()
        {
            var msg = ViewModel.ErrorMessage;
            if (string.IsNullOrEmpty(msg))
            {
                ErrorBar.IsOpen = false;
                return;
            }
            ErrorBar.Message = msg;
            ErrorBar.IsOpen = true;
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Built fresh at each click so the target carries the current display name and avatar
        /// rather than values from construction time.
        /// </summary>
        private ContactChatTarget BuildTarget()
        {
            return new ContactChatTarget(_contactId, ViewModel.DisplayName, ViewModel.DisplayAvatar);
        }

        private void OnAvatarTapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                // Nothing opens without an avatar URL; otherwise the viewer gets a one-item list
                // starting at index 0.
                var url = ViewModel.DisplayAvatar;
                if (string.IsNullOrEmpty(url)) return;
                AvatarViewer.Show(new[] { url }, 0);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] avatar view error: {ex}");
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Async void handlers must catch their own exceptions, because anything that escapes would
        /// surface on the dispatcher as unhandled; the same pattern is used by every async handler
        /// below.
        /// </summary>
        private async void OnAddFriendClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.ApplyFriendCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] apply friend error: {ex}");
            }
        }

        private void OnSendMessageClick(object sender, RoutedEventArgs e)
        {
            SendMessageRequested?.Invoke(this, BuildTarget());
        }

        private void OnVoiceCallClick(object sender, RoutedEventArgs e)
        {
            VoiceCallRequested?.Invoke(this, BuildTarget());
        }

        private void OnVideoCallClick(object sender, RoutedEventArgs e)
        {
            VideoCallRequested?.Invoke(this, BuildTarget());
        }

        /// <summary>
        /// Entering "  Bob  " saves "Bob"; clearing the box saves an empty string. Cancel or
        /// closing the dialog returns before any command runs. MaxLength caps typed input at 32
        /// characters.
        /// </summary>
        private async void OnEditRemarkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var input = new TextBox
                {
                    PlaceholderText = Loc.T("win.contacts.remark_input_placeholder"),
                    Text = ViewModel.RemarkText,
                    MaxLength = 32,
                    AcceptsReturn = false
                };
                input.SelectAll();

                var dialog = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = Loc.T("win.contacts.set_remark_title"),
                    Content = input,
                    PrimaryButtonText = Loc.T("common.save"),
                    CloseButtonText = Loc.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Primary
                };
                var r = await dialog.ShowAsync();
                if (r != ContentDialogResult.Primary) return;

                await ViewModel.SetRemarkCommand.ExecuteAsync((input.Text ?? "").Trim());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] edit remark error: {ex}");
            }
        }

        /// <summary>
        /// A user flip sends the switch's new value. The finally block rewrites both switches from
        /// the view model, so if the command fails or is refused the switch snaps back to the
        /// stored state.
        /// </summary>
        private async void OnDndToggled(object sender, RoutedEventArgs e)
        {
            // Skips the Toggled events raised by UpdateTogglesFromVm's own writes, which would
            // otherwise send the stored value straight back.
            if (_suppressToggles) return;
            try
            {
                await ViewModel.SetDndCommand.ExecuteAsync(DndToggle.IsOn);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] set dnd error: {ex}");
            }
            finally
            {
                UpdateTogglesFromVm();
            }
        }

        private async void OnTopToggled(object sender, RoutedEventArgs e)
        {
            if (_suppressToggles) return;
            try
            {
                await ViewModel.SetTopCommand.ExecuteAsync(TopToggle.IsOn);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] set top error: {ex}");
            }
            finally
            {
                UpdateTogglesFromVm();
            }
        }

        private async void OnReportClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reports the contact as a user target by id and display name, with a context
                // label that also carries the id.
                var dlg = new Views.Plaza.ReportDialog(
                    ReportTargetType.User,
                    _contactId,
                    ViewModel.DisplayName,
                    $"好友详情 #{_contactId}");
                dlg.XamlRoot = this.XamlRoot;
                await dlg.ShowAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] report error: {ex}");
            }
        }

        private async void OnBlockClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The direction is fixed before the dialog opens, so the title, text and button
                // describe the same action that the parameterless toggle command will perform.
                var willBlock = !ViewModel.IsBlocked;
                var dialog = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = willBlock ? Loc.T("contacts.blacklist") : Loc.T("win.contacts.blacklist_remove"),
                    Content = willBlock
                        ? Loc.TF("win.contacts.block_confirm_content", ViewModel.DisplayName)
                        : Loc.TF("win.contacts.unblock_confirm_content", ViewModel.DisplayName),
                    PrimaryButtonText = willBlock ? Loc.T("contacts.blacklist") : Loc.T("win.contacts.blacklist_remove"),
                    CloseButtonText = Loc.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                var r = await dialog.ShowAsync();
                if (r != ContentDialogResult.Primary) return;
                await ViewModel.ToggleBlockCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] block error: {ex}");
            }
        }

        private async void OnClearHistoryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same confirm-then-command pattern with Close as the default; the view
                // model command does the clearing.
                var dialog = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = Loc.T("contacts.clear_history"),
                    Content = Loc.TF("win.contacts.clear_history_confirm", ViewModel.DisplayName),
                    PrimaryButtonText = Loc.T("win.contacts.clear_button"),
                    CloseButtonText = Loc.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                var r = await dialog.ShowAsync();
                if (r != ContentDialogResult.Primary) return;
                await ViewModel.ClearHistoryCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] clear history error: {ex}");
            }
        }

        private async void OnDeleteFriendClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // This handler does not close the page. The host is told to close only when the
                // view model sets Dismissed, which HandleVmChange turns into the Dismissed event.
                var dialog = new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = Loc.T("contacts.delete_friend"),
                    Content = Loc.TF("win.contacts.delete_friend_confirm", ViewModel.DisplayName),
                    PrimaryButtonText = Loc.T("common.delete"),
                    CloseButtonText = Loc.T("common.cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                var r = await dialog.ShowAsync();
                if (r != ContentDialogResult.Primary) return;
                await ViewModel.DeleteFriendCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactDetailPage] delete friend error: {ex}");
            }
        }

        #endregion
    }
}
