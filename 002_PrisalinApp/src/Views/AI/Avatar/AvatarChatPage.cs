/*
 * Runs a voice-and-text chat with an avatar. On first navigation it builds a view model from the
 * navigation argument, subscribes to its property and message changes, and writes that state
 * directly into named controls. Property changes are moved onto the UI thread and sent to small
 * Sync methods, each of which redraws one area. Pressing and releasing the hold-to-talk bar starts
 * and stops listening, while the text composer sends on Enter or on its button. Teardown runs
 * once, from either Unloaded or navigating away, and detaches the orb before notifying the view
 * model.
 */
#pragma warning disable CS1998
using System;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Prisalin.App.Views.AI.Avatar
{
    /// <summary>AvatarChatPage — 虚拟人语音对话页。

    /// EN: Avatar voice chat page.

    /// </summary>

    public sealed partial class AvatarChatPage : Page
    {
        /// <summary>
        /// Stays null until OnNavigatedTo assigns it, which is why every handler checks it for null
        /// first. After it is set, a second OnNavigatedTo leaves it unchanged.
        /// </summary>
        public AvatarChatViewModel ViewModel { get; private set; } = null!;

        /// <summary>
        /// Callback taken from the navigation argument. When it is null, the reassess button is
        /// collapsed.
        /// </summary>
        private Action? _onReassess;
        /// <summary>
        /// Set on the first teardown so that a later Unloaded or OnNavigatedFrom call does nothing.
        /// It is never reset.
        /// </summary>
        private bool _disposed;

        // Glyph constants (Segoe Fluent Icons).
        private const string GlyphKeyboard = "\uE765";  // keyboard
        private const string GlyphMic = "\uE720";              // microphone
        private const string GlyphSpeakerOn = "\uE767";       // speaker-graph
        private const string GlyphSpeakerOff = "\uE74F";       // speaker-off

        public AvatarChatPage()
        {
            this.InitializeComponent();
            // Tears the page down even when it is removed without a navigation-from event.
            this.Unloaded += (_, _) => DisposeViewModel();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Skips setup if this page instance already has a view model, so the handlers below
            // are not subscribed a second time.
            if (ViewModel != null) return;

            if (e.Parameter is AvatarChatArgs args)
            {
                _onReassess = args.OnReassess;
                ViewModel = new AvatarChatViewModel(args.Mode, args.TutorLevel);
            }
            else
            {
                // fallback: Prisalin mode with no parameters → default
                ViewModel = new AvatarChatViewModel(AvatarChatViewModel.Mode.Prisalin, null);
            }

            ViewModel.Messages.CollectionChanged += OnMessagesChanged;
            ViewModel.PropertyChanged += OnVmChanged;
            // The view model is assigned after InitializeComponent, so compiled bindings must be
            // refreshed to read it.
            Bindings.Update(); // kick the compiled bindings so {x:Bind} pulls data.

            // Orb follows the engine — wire after VM exists.
            Orb.SetEngine(ViewModel.Engine);

            TitleText.Text = ViewModel.DisplayName;
            ReassessButton.Visibility = _onReassess != null ? Visibility.Visible : Visibility.Collapsed;

            // Applies the current state once, because PropertyChanged only reports later changes.
            SyncPhase();
            SyncMode();
            SyncSpeaker();

            // On-appear effects.
            ViewModel.OnAppear();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            DisposeViewModel();
        }

        private void DisposeViewModel()
        {
            // Either guard makes the call a no-op: a second teardown, or a page that was never
            // navigated to.
            if (_disposed || ViewModel == null) return;
            _disposed = true;
            try
            {
                Orb.DetachEngine();
                ViewModel.OnDisappear();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AvatarChatPage] dispose error: {ex}");
            }
        }

        // ── ViewModel sync ─────────────────────────────────────────────

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events may arrive from non-UI threads, and controls may only be touched on the
            // dispatcher thread. When already on that thread, the change is handled inline.
            if (DispatcherQueue.HasThreadAccess)
            {
                HandleVmChange(e.PropertyName);
            }
            else
            {
                DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
            }
        }

        private void HandleVmChange(string? prop)
        {
            try
            {
                // Only these four properties drive the page. Any other property name is ignored.
                switch (prop)
                {
                    case nameof(AvatarChatViewModel.CurrentPhase):
                        SyncPhase();
                        break;
                    case nameof(AvatarChatViewModel.VoiceMode):
                        SyncMode();
                        break;
                    case nameof(AvatarChatViewModel.SpeakEnabled):
                        SyncSpeaker();
                        break;
                    // Partial recognition text grows while the user speaks, so the transcript is
                    // scrolled to keep it visible.
                    case nameof(AvatarChatViewModel.PartialAsr):
                        SyncPartial();
                        ScrollToBottom();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AvatarChatPage] vm change error: {ex}");
            }
        }

        private void SyncPhase()
        {
            if (ViewModel == null) return;
            var p = ViewModel.CurrentPhase;
            bool listening = p == AvatarChatViewModel.Phase.Listening;

            // The Listening, Thinking and Speaking phases each get a status line. Every other
            // phase shows the idle prompt.
            StatusText.Text = p switch
            {
                AvatarChatViewModel.Phase.Listening => "聆听中…",
                AvatarChatViewModel.Phase.Thinking => "思考中…",
                AvatarChatViewModel.Phase.Speaking => "说话中…",
                _ => "轻触按住说话，开始聊天",
            };

            HoldToTalkText.Text = listening ? "松开发送" : "按住说话";
            // While listening, the bar is opaque green. Otherwise it is white at alpha 26 of 255,
            // about 10%, over the background.
            HoldToTalkBar.Background = listening
                ? new SolidColorBrush(ColorHelper.FromArgb(255, 37, 211, 102))
                : new SolidColorBrush(ColorHelper.FromArgb(26, 255, 255, 255));
            HoldToTalkText.Foreground = listening
                ? new SolidColorBrush(ColorHelper.FromArgb(255, 4, 20, 10))
                : new SolidColorBrush(ColorHelper.FromArgb(230, 255, 255, 255));

            SyncPartial();
        }

        private void SyncPartial()
        {
            if (ViewModel == null) return;
            // The partial-text bubble appears only while listening and only once some recognized
            // text exists.
            bool show = ViewModel.CurrentPhase == AvatarChatViewModel.Phase.Listening
                        && !string.IsNullOrEmpty(ViewModel.PartialAsr);
            PartialHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SyncMode()
        {
            if (ViewModel == null) return;
            bool voice = ViewModel.VoiceMode;
            // Voice mode and text mode are exclusive: one shows the bar and the other shows the
            // composer. The mode icon shows the glyph of the mode the toggle switches to.
            HoldToTalkBar.Visibility = voice ? Visibility.Visible : Visibility.Collapsed;
            TextComposer.Visibility = voice ? Visibility.Collapsed : Visibility.Visible;
            ModeIcon.Glyph = voice ? GlyphKeyboard : GlyphMic;
        }

        private void SyncSpeaker()
        {
            if (ViewModel == null) return;
            bool on = ViewModel.SpeakEnabled;
            SpeakerIcon.Glyph = on ? GlyphSpeakerOn : GlyphSpeakerOff;
            SpeakerIcon.Foreground = on
                ? new SolidColorBrush(ColorHelper.FromArgb(255, 37, 211, 102))
                : new SolidColorBrush(ColorHelper.FromArgb(128, 255, 255, 255));
        }

        private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var message in e.NewItems.OfType<AvatarMessage>())
                {
                    // Each new message gets its own handler, so later edits to that message also
                    // scroll the transcript. These handlers are never removed.
                    message.PropertyChanged += (_, _) => ScrollToBottom();
                }
            }
            ScrollToBottom();
        }

        private void ScrollToBottom()
        {
            // Always deferred through the dispatcher queue, so callers on any thread can request a
            // scroll.
            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    TranscriptScroller.ChangeView(null, TranscriptScroller.ScrollableHeight, null);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[AvatarChatPage] scroll error: {e}");
                }
            });
        }

        // ── Event handlers ──────────────────────────────────────────────

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (Frame?.CanGoBack == true) Frame.GoBack();
        }

        private void OnReassessClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stops any open listening session before handing control to the reassess
                // callback.
                ViewModel?.CancelListening();
                _onReassess?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AvatarChatPage] reassess error: {ex}");
            }
        }

        private void OnSpeakerClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.SpeakEnabled = !ViewModel.SpeakEnabled;
        }

        private void OnToggleModeClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Switching modes mid-capture cancels the recording instead of sending it.
            if (ViewModel.CurrentPhase == AvatarChatViewModel.Phase.Listening)
                ViewModel.CancelListening();
            ViewModel.VoiceMode = !ViewModel.VoiceMode;
        }

        private void OnTalkPressed(object sender, PointerRoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Capturing the pointer lets the release reach the bar even if the finger or cursor
            // has moved off it.
            HoldToTalkBar.CapturePointer(e.Pointer);
            // The returned task is not awaited; the handler returns right away.
            ViewModel.StartListeningAsync();
        }

        private void OnTalkReleased(object sender, PointerRoutedEventArgs e)
        {
            if (ViewModel == null) return;
            HoldToTalkBar.ReleasePointerCapture(e.Pointer);
            // Sends only if listening is still active, for example when the mode toggle has not
            // already cancelled it.
            if (ViewModel.CurrentPhase == AvatarChatViewModel.Phase.Listening)
                ViewModel.StopListeningAndSend();
        }

        private void OnSendClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.SendDraft();
        }

        private void OnDraftKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Marking the key handled keeps the text box from processing Enter itself, so it
                // acts purely as send.
                e.Handled = true;
                ViewModel?.SendDraft();
            }
        }
    }
}
