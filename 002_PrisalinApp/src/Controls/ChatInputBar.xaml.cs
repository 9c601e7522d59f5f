using System;
using Prisalin.App.Controls.GroupAvatar;
using Prisalin.Core.Network.Models;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;

namespace Prisalin.App.Controls;

/// <summary>
/// ChatInputBar – the composer at the bottom of the chat view.
///
/// Fires <see cref="SendText"/> when the user presses Enter (without
/// shift) or clicks the Send button.  No networking happens here; the
/// parent page decides what to do.
/// </summary>
public sealed partial class ChatInputBar : UserControl
{
    /// <summary>
    /// Raised only with text that is trimmed and non-empty, and never while IsSending is true; the
    /// bar does not clear itself, so the handler calls Clear when appropriate.
    /// </summary>
    public event EventHandler<string>? SendText;

    /// <summary>
    /// 附件按钮作为 Flyout anchor 用,确保相对按钮的真实位置。
    /// </summary>
    public FrameworkElement AttachButton => AttachBtn;
    public event EventHandler? AttachClicked;
    public event EventHandler? EmojiClicked;

    private bool _isSending;

    public ChatInputBar()
    {
        InitializeComponent();
        // Runs once at construction so Send starts disabled with the dimmed brush before any text
        // has been typed.
        UpdateSendState();
    }

    // ---------- Public API ----------

    /// <summary>True while an outbound message is in flight; disables Send.</summary>
    public bool IsSending
    {
        get => _isSending;
        set
        {
            _isSending = value;
            SendingRing.IsActive = value;
            SendingRing.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            SendIcon.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            // Recomputed here because enabling depends on both the text and the sending flag;
            // changing only the flag would otherwise leave the button state stale.
            UpdateSendState();
        }
    }

    /// <summary>Programmatically replace the input box text (e.g. for emoji picks).</summary>
    public string Text
    {
        get => InputBox.Text;
        // Null is stored as an empty string, so readers of Text never see null from this setter.
        set => InputBox.Text = value ?? string.Empty;
    }

    public void Clear() { InputBox.Text = string.Empty; InputBox.Focus(FocusState.Programmatic); }
    public void FocusInput() => InputBox.Focus(FocusState.Programmatic);

    // ---------- Event handlers ----------

    private void OnTextChanged(object sender, TextChangedEventArgs e) => UpdateSendState();

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Shift held -> newline, allow default behaviour.
        if ((InputModifierState(Windows.System.VirtualKey.Shift) & CoreVirtualKeyStates.Down) != 0) return;
        // Marking the event handled stops the TextBox from inserting a newline when the message is
        // sent.
        e.Handled = true;
        TrySend();
    }

    /// <summary>InputKeyboardSource.GetKeyStateForCurrentThread 可能抛异常,
    /// 这里包一层 try/catch，出错时回退到 None（不视为按下）。</summary>
    private static CoreVirtualKeyStates InputModifierState(Windows.System.VirtualKey key)
    {
        try { return InputKeyboardSource.GetKeyStateForCurrentThread(key); }
        catch (Exception ex) { Console.WriteLine($"[ChatInputBar.InputModifierState] {ex}"); return CoreVirtualKeyStates.None; }
    }

    private void OnSend(object sender, RoutedEventArgs e) => TrySend();

    private void OnAttach(object sender, RoutedEventArgs e)
        => AttachClicked?.Invoke(this, EventArgs.Empty);

    public event EventHandler<Prisalin.Core.Network.Models.StickerContent>? StickerSelected;

    private void OnEmoji(object sender, RoutedEventArgs e)
    {
        try
        {
            var flyout = Prisalin.App.Controls.StickerPicker.BuildFlyout(s =>
            {
                StickerSelected?.Invoke(this, s);
            });
            flyout.ShowAt(EmojiBtn);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatInputBar] open sticker picker error: {ex}");
        }
        // Raised even when building or showing the picker throws, so listeners learn of the click
        // either way.
        EmojiClicked?.Invoke(this, EventArgs.Empty);
    }

    private void TrySend()
    {
        // Guards the Enter path, which does not go through the disabled Send button, against a
        // second send while one is in flight.
        if (_isSending) return;
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // An exception from a subscriber is logged and swallowed so a failing handler cannot break
        // keyboard input.
        try { SendText?.Invoke(this, text); }
        catch (Exception ex) { Console.WriteLine($"[ChatInputBar.TrySend] {ex}"); }
    }

    // ---------- Visual state ----------

    private void UpdateSendState()
    {
        // Whitespace-only text keeps Send disabled, matching TrySend, which trims before checking
        // for emptiness.
        var hasText = !string.IsNullOrWhiteSpace(InputBox?.Text);
        SendBtn.IsEnabled = hasText && !_isSending;
        var brandBrush = (SolidColorBrush)Application.Current.Resources["BrandBrush"];
        // A fresh brush is built from the resource colour so the opacity change does not alter the
        // shared BrandBrush.
        SendBtn.Background = new SolidColorBrush(brandBrush.Color) { Opacity = SendBtn.IsEnabled ? 1.0 : 0.4 };
    }
}
