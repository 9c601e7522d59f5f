/*
 * Shows a call card over its host that mirrors the shared CallManager state. On load it subscribes
 * to the manager's property changes and its remote-user collection, and each recognised change is
 * routed to a Sync method that updates only the affected visuals. Phase and mode changes go
 * through SyncAll, which collapses every section, reveals the set the current phase needs, starts
 * or stops ring sounds on a real phase change, and starts or tears down the video views. Two
 * fields track which video streams this control started, so each start is paired with a stop.
 * Button handlers forward actions to the manager and log exceptions instead of rethrowing them.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.Core.ViewModels;
using Prisalin.App.Platform;

namespace Prisalin.App.Views.Call
{
    public sealed partial class CallOverlay : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Prefix on every console log line written by this control, so its errors can be picked
        /// out.
        /// </summary>
        private const string Tag = "[CallOverlay]";

        /// <summary>
        /// Every access reads CallManager.Shared, so the overlay reacts to the same instance that
        /// the rest of the app drives and subscribes to it in OnLoaded.
        /// </summary>
        public CallManager Call => CallManager.Shared;

        /// <summary>
        /// Phase seen at the end of the previous SyncAll; HandlePhaseTransition compares against it
        /// so sounds start only on an actual change. Starting at Idle means a first load while
        /// Incoming starts the ringtone, while a first load while Idle plays nothing.
        /// </summary>
        private CallPhase _lastPhase = CallPhase.Idle;
        private readonly Platform.CallSoundPlayer _sound = Platform.CallSoundPlayer.Shared;
        /// <summary>
        /// True from a successful StartLocalVideo until StopAllVideo, which keeps
        /// StartLocalVideoIfNeeded from starting the camera again on every SyncAll during an active
        /// video call.
        /// </summary>
        private bool _localVideoStarted = false;
        /// <summary>
        /// User id currently bound to RemoteVideo, or null; needed to stop the previous user's
        /// stream before binding another and to know whom to stop on teardown.
        /// </summary>
        private string? _remoteVideoUserId = null;

        public CallOverlay()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to named elements that
            // InitializeComponent creates.
            ApplyLocalizedText();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Sets labels and tooltips once, at construction, from Loc.T lookups; some keys are dotted
        /// and some are plain English phrases.
        /// </summary>
        private void ApplyLocalizedText()
        {
            RemoteWaitingText.Text = Loc.T("Waiting for video…");
            LocalPipLabel.Text = Loc.T("win.shell.local");
            RejectLabel.Text = Loc.T("call.reject");
            ToolTipService.SetToolTip(RejectBtn, Loc.T("call.reject"));
            AcceptLabel.Text = Loc.T("call.accept");
            ToolTipService.SetToolTip(AcceptBtn, Loc.T("call.accept"));
            ToolTipService.SetToolTip(CancelBtn, Loc.T("common.cancel"));
            ToolTipService.SetToolTip(MuteBtn, Loc.T("Mute"));
            ToolTipService.SetToolTip(SpeakerBtn, Loc.T("Speaker"));
            ToolTipService.SetToolTip(VideoBtn, Loc.T("Camera"));
            ToolTipService.SetToolTip(BeautyBtn, Loc.T("Beauty"));
            ToolTipService.SetToolTip(HangUpBtn, Loc.T("Hang up"));
        }

        // ════════════════════════════════════════════════════════════════════
        // Lifecycle
        // ════════════════════════════════════════════════════════════════════

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribing on load and removing on unload stops the shared manager from holding a
            // reference to an unloaded overlay; SyncAll then catches up on any state that changed
            // while unsubscribed.
            Call.PropertyChanged += OnCallPropertyChanged;
            Call.RemoteUserIds.CollectionChanged += OnRemoteUsersChanged;
            SyncAll();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Call.PropertyChanged -= OnCallPropertyChanged;
            Call.RemoteUserIds.CollectionChanged -= OnRemoteUsersChanged;
            // No later phase change reaches an unloaded overlay, so any ringtone or ringback is
            // stopped here; an error is logged and the unload continues.
            try { _sound.Stop(); }
            catch (Exception ex) { System.Console.WriteLine($"{Tag} unload stop sound error: {ex}"); }
        }

        private void OnRemoteUsersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Remote users joining or leaving only matter while an active video call is shown; in
            // other phases SyncAll binds the remote view once the call becomes active.
            if (Call.Phase == CallPhase.Active && Call.Mode == "video")
            {
                SyncRemoteVideo();
            }
        }

        private void OnCallPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Names not listed are ignored. Phase and Mode need the full rebuild because together
            // they decide which sections are visible.
            switch (e.PropertyName)
            {
                case nameof(CallManager.Phase):
                case nameof(CallManager.Mode):
                    SyncAll();
                    break;
                case nameof(CallManager.PeerName):
                case nameof(CallManager.PeerAvatar):
                    SyncPeerInfo();
                    break;
                case nameof(CallManager.CallDuration):
                    SyncDuration();
                    break;
                case nameof(CallManager.IsMuted):
                    SyncMuteButton();
                    break;
                case nameof(CallManager.IsVideoMuted):
                    SyncVideoButton();
                    break;
                case nameof(CallManager.IsSpeakerOn):
                    SyncSpeakerButton();
                    break;
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // UI Sync
        // ════════════════════════════════════════════════════════════════════

        private void SyncAll()
        {
            // Phase and mode are read once so the whole layout comes from one consistent snapshot.
            var phase = Call.Phase;
            var isVideo = Call.Mode == "video";

            // Sound handling runs before the Idle early return, so ending a call still stops any
            // ring sound.
            HandlePhaseTransition(phase);

            if (phase == CallPhase.Idle)
            {
                // Idle hides the scrim and releases both video views; _lastPhase is still updated
                // so the next non-idle phase counts as a transition.
                StopAllVideo();
                Scrim.Visibility = Visibility.Collapsed;
                _lastPhase = phase;
                return;
            }

            Scrim.Visibility = Visibility.Visible;

            var isVideoInCall = phase == CallPhase.Active && isVideo;
            // Example: Active in "video" mode gives a 720-wide card over the video backdrop; voice
            // calls and the Incoming, Outgoing and Connecting phases give 420 over the gradient.
            // Height is 560 either way.
            Card.Width = isVideoInCall ? 720 : 420;
            Card.Height = 560;

            GradientBackdrop.Visibility = isVideoInCall ? Visibility.Collapsed : Visibility.Visible;
            VideoBackdrop.Visibility = isVideoInCall ? Visibility.Visible : Visibility.Collapsed;
            // Optional sections are collapsed first, so the switch below only turns on what this
            // phase needs and nothing lingers from a previous phase. VideoBtn and SpeakerBtn are
            // not reset here; they are set only in the Active branch, inside ControlBar.
            VideoLayout.Visibility = Visibility.Collapsed;
            VideoTopInfo.Visibility = Visibility.Collapsed;
            PortraitHost.Visibility = Visibility.Collapsed;
            IncomingButtons.Visibility = Visibility.Collapsed;
            OutgoingButtons.Visibility = Visibility.Collapsed;
            ControlBar.Visibility = Visibility.Collapsed;
            DurationText.Visibility = Visibility.Collapsed;
            BeautyBtn.Visibility = Visibility.Collapsed;
            BeautyPanelHost.Visibility = Visibility.Collapsed;

            switch (phase)
            {
                case CallPhase.Incoming:
                    PortraitHost.Visibility = Visibility.Visible;
                    IncomingButtons.Visibility = Visibility.Visible;
                    // The invite text and the accept icon both depend on the call mode.
                    StatusText.Text = isVideo
                        ? Loc.T("call.invite_video")
                        : Loc.T("call.invite_voice");
                    AcceptIcon.Glyph = isVideo ? "\uE714" : "\uE717"; // Video / Phone
                    break;
                case CallPhase.Outgoing:
                case CallPhase.Connecting:
                    PortraitHost.Visibility = Visibility.Visible;
                    OutgoingButtons.Visibility = Visibility.Visible;
                    // Outgoing and Connecting share one layout with the cancel button; only the
                    // status text differs.
                    StatusText.Text = phase == CallPhase.Connecting
                        ? Loc.T("win.shell.connecting")
                        : Loc.T("win.shell.calling");
                    break;
                case CallPhase.Active:
                    ControlBar.Visibility = Visibility.Visible;
                    if (isVideo)
                    {
                        VideoLayout.Visibility = Visibility.Visible;
                        VideoTopInfo.Visibility = Visibility.Visible;
                        VideoBtn.Visibility = Visibility.Visible;
                        BeautyBtn.Visibility = Visibility.Visible;
                        SpeakerBtn.Visibility = Visibility.Collapsed;
                        // Both calls are safe to repeat: the local start is guarded by its flag,
                        // and the remote view is rebound only when the first remote user changes.
                        StartLocalVideoIfNeeded();
                        SyncRemoteVideo();
                    }
                    else
                    {
                        PortraitHost.Visibility = Visibility.Visible;
                        DurationText.Visibility = Visibility.Visible;
                        // In a voice call the status line is cleared and the duration text, made
                        // visible above, is shown instead.
                        StatusText.Text = "";
                        VideoBtn.Visibility = Visibility.Collapsed;
                        SpeakerBtn.Visibility = Visibility.Visible;
                    }
                    break;
            }

            // Sync peer info
            SyncPeerInfo();
            // These run in every non-idle phase, so toggle visuals are current even for buttons
            // that are now collapsed.
            SyncDuration();
            SyncMuteButton();
            SyncVideoButton();
            SyncSpeakerButton();

            _lastPhase = phase;
        }

        private void HandlePhaseTransition(CallPhase phase)
        {
            // Nothing happens when the phase is unchanged, for example when SyncAll runs for a
            // Mode change or from OnLoaded in the same phase.
            if (phase == _lastPhase) return;

            try
            {
                switch (phase)
                {
                    case CallPhase.Outgoing:
                        // Outgoing plays ringback and Incoming the ringtone; Idle, Connecting and
                        // Active stop sound. Errors are logged so the UI sync that follows still
                        // runs.
                        _sound.StartRingback();
                        break;
                    case CallPhase.Incoming:
                        _sound.StartRingtone();
                        break;
                    case CallPhase.Idle:
                    case CallPhase.Connecting:
                    case CallPhase.Active:
                        _sound.Stop();
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{Tag} sound transition error: {ex}");
            }
        }

        private void SyncPeerInfo()
        {
            // A null or empty PeerName falls back to the unknown-sender text. The same name and
            // avatar URL feed the portrait, the waiting placeholder inside the video view and the
            // video header.
            var name = string.IsNullOrEmpty(Call.PeerName) ? Loc.T("chat.unknown_sender") : Call.PeerName;
            var url = Call.PeerAvatar;

            PeerAvatar.Name = name;
            PeerAvatar.Url = url;
            PeerNameText.Text = name;

            RemoteWaitingAvatar.Name = name;
            RemoteWaitingAvatar.Url = url;

            VideoPeerNameText.Text = name;
        }

        private void SyncDuration()
        {
            // Both labels are written even when one is hidden, so a layout switch shows the
            // current value at once.
            var t = FormatDuration(Call.CallDuration);
            DurationText.Text = t;
            VideoDurationText.Text = t;
        }

        private void StartLocalVideoIfNeeded()
        {
            if (_localVideoStarted) return;
            try
            {
                // The flag is set only after every step succeeds; if StartLocalVideo throws, it
                // stays false and the next SyncAll tries again.
                Call.StartLocalVideo(LocalVideo);
                LocalVideo.Visibility = Visibility.Visible;
                LocalPipLabel.Visibility = Visibility.Collapsed;
                _localVideoStarted = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{Tag} start local video error: {ex}");
            }
        }

        private void SyncRemoteVideo()
        {
            try
            {
                // Only the first remote user is shown. Example: the list changes from [a] to [b],
                // so a's stream is stopped and b's started; an empty list stops the bound stream,
                // clears the view and shows the waiting placeholder.
                string? uid = Call.RemoteUserIds.Count > 0 ? Call.RemoteUserIds[0] : null;
                if (uid != null)
                {
                    // Rebinding only on a changed id avoids restarting the same user's stream;
                    // visibility is refreshed either way.
                    if (_remoteVideoUserId != uid)
                    {
                        if (_remoteVideoUserId != null)
                        {
                            Call.StopRemoteVideo(_remoteVideoUserId);
                        }
                        _remoteVideoUserId = uid;
                        Call.StartRemoteVideo(uid, RemoteVideo);
                    }
                    RemoteVideo.Visibility = Visibility.Visible;
                    RemoteWaitingHost.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (_remoteVideoUserId != null)
                    {
                        Call.StopRemoteVideo(_remoteVideoUserId);
                        _remoteVideoUserId = null;
                    }
                    RemoteVideo.Clear();
                    RemoteVideo.Visibility = Visibility.Collapsed;
                    RemoteWaitingHost.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{Tag} sync remote video error: {ex}");
            }
        }

        private void StopAllVideo()
        {
            try
            {
                // Only local video that this control started is stopped. The flag is reset and the
                // placeholder label restored so the next video call starts fresh.
                if (_localVideoStarted)
                {
                    Call.StopLocalVideo();
                    LocalVideo.Clear();
                    LocalVideo.Visibility = Visibility.Collapsed;
                    LocalPipLabel.Visibility = Visibility.Visible;
                    _localVideoStarted = false;
                }
                if (_remoteVideoUserId != null)
                {
                    Call.StopRemoteVideo(_remoteVideoUserId);
                    _remoteVideoUserId = null;
                }
                // The remote view is cleared and hidden whether or not a user was bound.
                RemoteVideo.Clear();
                RemoteVideo.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{Tag} stop video error: {ex}");
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // Toggle button visuals
        // ════════════════════════════════════════════════════════════════════

        private void SyncMuteButton()
        {
            var muted = Call.IsMuted;
            // The glyph and the highlight both follow IsMuted, so the button is highlighted while
            // muted.
            MuteIcon.Glyph = muted ? "\uEC54" : "\uE720";
            ApplyToggleStyle(MuteBtn, MuteIcon, muted);
        }

        private void SyncVideoButton()
        {
            var off = Call.IsVideoMuted;
            // Highlighted while the camera is off, matching the mute button's convention.
            VideoIcon.Glyph = off ? "\uED1A" : "\uE714";
            ApplyToggleStyle(VideoBtn, VideoIcon, off);
        }

        private void SyncSpeakerButton()
        {
            var on = Call.IsSpeakerOn;
            // Only the highlight changes for the speaker; its glyph stays fixed.
            ApplyToggleStyle(SpeakerBtn, SpeakerIcon, on);
        }

        /// <summary>
        /// Active gives a solid white background with a black icon; inactive gives white with alpha
        /// 0x33 and a white icon. New brushes are created on each call.
        /// </summary>
        private static void ApplyToggleStyle(Microsoft.UI.Xaml.Controls.Button btn, Microsoft.UI.Xaml.Controls.FontIcon icon, bool active)
        {
            if (active)
            {
                btn.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
                icon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black);
            }
            else
            {
                btn.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
                icon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
            }
        }

        private static string FormatDuration(int seconds)
        {
            // Negative values clamp to zero, and minutes do not roll into hours: 125 gives "02:05"
            // and 3725 gives "62:05".
            if (seconds < 0) seconds = 0;
            return $"{seconds / 60:D2}:{seconds % 60:D2}";
        }

        // ════════════════════════════════════════════════════════════════════
        // Button event handlers
        // ════════════════════════════════════════════════════════════════════

        private void OnAccept(object sender, RoutedEventArgs e) => Invoke(() => Call.AcceptCall(), "accept");
        /// <summary>
        /// Every handler goes through Invoke, so a CallManager exception is logged under its scope
        /// name and does not escape the click event.
        /// </summary>
        private void OnReject(object sender, RoutedEventArgs e) => Invoke(() => Call.RejectCall(), "reject");
        // The cancel button also shows while connecting, where only HangUp ends the call.
        private void OnCancel(object sender, RoutedEventArgs e) => Invoke(() =>
        {
            if (Call.Phase == CallPhase.Connecting) Call.HangUp(); else Call.CancelCall();
        }, "cancel");
        private void OnHangUp(object sender, RoutedEventArgs e) => Invoke(() => Call.HangUp(), "hangup");
        private void OnToggleMute(object sender, RoutedEventArgs e) => Invoke(() => Call.ToggleMute(), "toggleMute");
        private void OnToggleVideo(object sender, RoutedEventArgs e) => Invoke(() => Call.ToggleVideo(), "toggleVideo");

        private void OnToggleBeauty(object sender, RoutedEventArgs e)
        {
            try
            {
                // showing is the new state, true when the panel is not currently visible; SyncAll
                // collapses the panel again on every rebuild.
                bool showing = BeautyPanelHost.Visibility != Visibility.Visible;
                BeautyPanelHost.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
                // The button highlight follows the panel visibility.
                ApplyToggleStyle(BeautyBtn, BeautyIcon, showing);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"{Tag} toggle beauty error: {ex}");
            }
        }

        private void OnToggleSpeaker(object sender, RoutedEventArgs e)
            => Invoke(() => { Call.IsSpeakerOn = !Call.IsSpeakerOn; }, "toggleSpeaker");

        /// <summary>
        /// Runs the action and writes any exception, prefixed with Tag and scope, to the console;
        /// the exception is swallowed, so the caller cannot tell the action failed.
        /// </summary>
        private void Invoke(System.Action action, string scope)
        {
            try { action(); }
            catch (Exception ex) { System.Console.WriteLine($"{Tag} {scope} error: {ex}"); }
        }
    }
}
