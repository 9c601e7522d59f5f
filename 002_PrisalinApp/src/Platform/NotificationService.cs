/*
 * Initialize wires three sources together: tray-icon clicks and notification clicks both raise
 * RestoreWindowRequested, and each message received from ChatRepository goes to ShowAsync. The
 * window reports its state through SetWindowActive and SetOpenChat, and ShowAsync reads that state
 * under the same lock to decide whether to stay quiet. A shown notification carries the peer id
 * and session type as arguments. OnNotificationInvoked parses them back to raise
 * OpenChatRequested.
 */
using System.Globalization;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Prisalin.Core.Data;
using Prisalin.Core.Network;

namespace Prisalin.App.Platform;

/// <summary>
/// Windows app notifications for incoming messages, and the tray icon. A notification is shown
/// unless the window is active with that chat open, or the chat is muted. Clicking it restores the
/// window and opens the chat.
/// </summary>
public static class NotificationService
{
    private const string Tag = "[NotificationService]";

    public static event Action? RestoreWindowRequested;
    /// <summary>(peerId, session type: 0 private, 1 group).</summary>
    public static event Action<long, int>? OpenChatRequested;

    private static readonly object _gate = new();
    private static bool _initialized;
    private static bool _windowActive;
    private static long? _openPeerId;
    private static int _openType;

    /// <summary>Call once, after both events have their handlers.</summary>
    public static void Initialize(nint hwnd)
    {
        // Only the first call does anything; later calls, even with another window handle, are
        // ignored.
        if (_initialized) return;
        _initialized = true;

        TrayIcon.Create(hwnd, () => RestoreWindowRequested?.Invoke());
        try
        {
            // The handler must be attached before Register, or a click that launched the
            // registration is lost.
            AppNotificationManager.Default.NotificationInvoked += OnNotificationInvoked;
            AppNotificationManager.Default.Register();
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} register error: {ex}"); }

        // The returned task is discarded. ShowAsync catches its own errors, so none escape the
        // event.
        ChatRepository.Shared.MessageReceived += n => _ = ShowAsync(n);
    }

    public static void SetWindowActive(bool active)
    {
        lock (_gate) _windowActive = active;
    }

    public static void SetOpenChat(long? peerId, int type)
    {
        lock (_gate) { _openPeerId = peerId; _openType = type; }
    }

    private static async Task ShowAsync(IncomingMessageNotice n)
    {
        try
        {
            lock (_gate)
                if (_windowActive && _openPeerId == n.PeerId && _openType == n.SessionType) return;
            // Without a signed-in user id there is no account to look up names or mute state for,
            // so nothing is shown.
            if (TokenStore.Shared.UserId() is not { } selfId) return;

            string title;
            bool muted;
            if (n.IsGroup)
            {
                var g = await ChatRepository.Shared.LoadGroupAsync(selfId, n.PeerId);
                // If the group or friend is not found locally, the title falls back to the peer id
                // in digits and the chat counts as not muted.
                title = g?.name ?? n.PeerId.ToString(CultureInfo.InvariantCulture);
                muted = g?.isDnd == true;
            }
            else
            {
                var f = await FriendRepository.Shared.FindOneAsync(selfId, n.PeerId);
                title = f?.displayName ?? n.PeerId.ToString(CultureInfo.InvariantCulture);
                muted = f?.isDnd == true;
            }
            if (muted) return;

            // The argument keys set here must match the ones OnNotificationInvoked reads.
            var notification = new AppNotificationBuilder()
                .AddArgument("peerId", n.PeerId.ToString(CultureInfo.InvariantCulture))
                .AddArgument("type", n.SessionType.ToString(CultureInfo.InvariantCulture))
                .AddText(title)
                .AddText(Preview(n))
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} show error: {ex}"); }
    }

    /// <summary>
    /// Text is cut to 120 characters plus an ellipsis, so a 200-character message shows only its
    /// first 120. Other message types show a localized label.
    /// </summary>
    private static string Preview(IncomingMessageNotice n) => n.MessageType switch
    {
        MessageType.Text or MessageType.TipText => n.Content.Length > 120 ? n.Content[..120] + "…" : n.Content,
        MessageType.Image => Loc.T("chat.preview_image"),
        MessageType.File => Loc.T("chat.preview_file"),
        MessageType.Voice => Loc.T("chat.preview_voice"),
        MessageType.Video => Loc.T("chat.preview_video"),
        MessageType.UserCard => Loc.T("chat.preview_card"),
        MessageType.Sticker => Loc.T("chat.preview_sticker"),
        MessageType.ForwardMerged => Loc.T("chat.preview_chat_record"),
        _ => Loc.T("win.chat.preview_unsupported"),
    };

    private static void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        try
        {
            // The window is restored even when the arguments are missing or fail to parse. The
            // chat opens only when both peerId and type parse as invariant integers.
            RestoreWindowRequested?.Invoke();
            var a = args.Arguments;
            if (a.TryGetValue("peerId", out var p) && long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var peerId)
                && a.TryGetValue("type", out var t) && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var type))
                OpenChatRequested?.Invoke(peerId, type);
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} invoked error: {ex}"); }
    }
}
