/*
 * Builds a settings page in code with four sections: message sound, auto-translate with a
 * preferred-language picker, manual friend approval, and a blacklist. The constructor lays out all
 * controls at once. The Loaded handler then fills the sound and approval switches from the server
 * profile, clears _loadingBackend so later user toggles are written back, and loads the blacklist.
 * Auto-translate is stored only through TranslationManager, and flipping it rebuilds the message
 * card to show or hide the language row. The blacklist is fetched as ids, each id is resolved to a
 * name and avatar, and every removal reloads the whole list.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using EditorBrowsable = System.ComponentModel.EditorBrowsableAttribute;
using EditorBrowsableState = System.ComponentModel.EditorBrowsableState;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using WinRT;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.Settings;

// XAML 设置 · 消息页（消息通知 + 消息 Section）。

public sealed partial class MessageNotificationPage : UserControl
{
    // 翻译支持语言。
    private static readonly (string Name, string Code)[] TranslateLanguages = new[]
    {
        ("简体中文", "zh-CN"), ("繁體中文", "zh-TW"), ("English", "en-US"),
        ("日本語", "ja-JP"), ("ภาษาไทย", "th-TH")
    };

    private ToggleSwitch? _soundToggle;
    /// <summary>
    /// The auto-translate, sound and approval switches are created once and kept, so handlers and
    /// rebuilds can read IsOn and reattach them.
    /// </summary>
    private ToggleSwitch? _autoTranslateToggle;
    private ToggleSwitch? _approveToggle;
    /// <summary>
    /// Holds the single group card for the message section. RebuildMessagesCard replaces that card
    /// whenever auto-translate changes.
    /// </summary>
    private StackPanel? _messagesCardHost;
    /// <summary>
    /// Set only when the card is built with auto-translate on. The language picker updates this
    /// label in place after a choice.
    /// </summary>
    private TextBlock? _prefLangValue;
    private StackPanel? _blacklistHost;
    /// <summary>
    /// Starts true so that writing server values into the switches in OnLoaded does not send those
    /// same values back to the server. It is cleared once, after the profile fetch succeeds or
    /// fails.
    /// </summary>
    private bool _loadingBackend = true;

    public MessageNotificationPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("settings.message_section");

        // Runs before Loaded, so the switches show their defaults (off) until the server values
        // arrive.
        BuildUi();
        // 异步读接收新消息设置 + 陌生人验证 + 黑名单。
        Loaded += OnLoaded;
    }

    private void BuildUi()
    {
        _soundToggle = MakeToggle(OnSoundToggled);
        _autoTranslateToggle = MakeToggle(OnAutoTranslateToggled);
        // Set before RebuildMessagesCard so the first build already includes the
        // preferred-language row when translation is enabled.
        _autoTranslateToggle.IsOn = TranslationManager.AutoTranslateEnabled;
        Root.Children.Add(SettingsUi.GroupHeader(Loc.T("win.group.message")));
        _messagesCardHost = new StackPanel();
        Root.Children.Add(_messagesCardHost);
        RebuildMessagesCard();

        // This switch is placed directly in the privacy card and is never rebuilt.
        _approveToggle = MakeToggle(OnApproveToggled);

        // 隐私
        Root.Children.Add(SettingsUi.GroupHeader(Loc.T("settings.privacy")));
        Root.Children.Add(SettingsUi.GroupCard(
            RowWithSubtitle(Loc.T("settings.friend_approval"),
                Loc.T("settings.friend_approval_hint"), _approveToggle)));

        // 黑名单
        Root.Children.Add(SettingsUi.GroupHeader(Loc.T("win.blacklist.title")));
        _blacklistHost = new StackPanel();
        Root.Children.Add(_blacklistHost);
    }

    private void RebuildMessagesCard()
    {
        // Returns early if called before BuildUi has created the host and both switches.
        if (_messagesCardHost is null || _soundToggle is null || _autoTranslateToggle is null) return;
        _messagesCardHost.Children.Clear();
        // A XAML element can have only one parent. The reused switches are still children of the
        // previous row grids, so they must be detached before new rows add them again.
        if (_soundToggle.Parent is Panel soundParent) soundParent.Children.Remove(_soundToggle);
        if (_autoTranslateToggle.Parent is Panel translateParent) translateParent.Children.Remove(_autoTranslateToggle);
        var rows = new List<FrameworkElement>
        {
            RowWithSubtitle(Loc.T("settings.message_sound"), Loc.T("settings.message_sound_hint"), _soundToggle),
            RowWithSubtitle(Loc.T("settings.auto_translate"), Loc.T("settings.auto_translate_hint"), _autoTranslateToggle)
        };
        // The preferred-language row exists only while auto-translate is on.
        if (_autoTranslateToggle.IsOn)
        {
            _prefLangValue = SettingsUi.Themed(new TextBlock
            {
                Text = CurrentLanguageLabel(),
                FontSize = FontSizePreference.Scaled(14),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            var trailing = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            trailing.Children.Add(_prefLangValue);
            // A small trailing icon after the language label marks the row as tappable.
            trailing.Children.Add(SettingsUi.Themed(new FontIcon
            {
                Glyph = "\uE76C",
                FontSize = 11
            }, IconElement.ForegroundProperty, "TextSecondaryBrush"));
            var row = TransparentRowButton(RowWithSubtitle(
                Loc.T("settings.preferred_lang"), Loc.T("settings.preferred_lang_hint"), trailing));
            // The task is not awaited. PickPreferredLanguageAsync catches its own exceptions, so
            // nothing escapes the click handler.
            row.Click += (_, _) => PickPreferredLanguageAsync();
            rows.Add(row);
        }
        _messagesCardHost.Children.Add(SettingsUi.GroupCard(rows.ToArray()));
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Profile flags may be null: a missing audio tip counts as on, and missing manual
            // approval counts as off.
            var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
            if (_soundToggle is not null) _soundToggle.IsOn = me.isAudioTip ?? true;
            if (_approveToggle is not null) _approveToggle.IsOn = me.isManualApprove ?? false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MessageNotificationPage] load self error: {ex}");
            // On failure only the sound switch gets a fallback; the approval switch keeps its
            // initial off state.
            if (_soundToggle is not null) _soundToggle.IsOn = true;   // 兜底：异常时默认开
        }
        // Cleared only after the server values are applied, so toggles from here on reach the
        // server.
        _loadingBackend = false;
        await LoadBlacklistAsync();
    }

    private async void OnSoundToggled(object sender, RoutedEventArgs e)
    {
        // Ignores Toggled events raised while server values are being applied. A failed save is
        // only logged, and the switch keeps its new position.
        if (_loadingBackend || _soundToggle is null) return;
        try { await FriendApi.SetAudioTipAsync(ApiClient.Shared, _soundToggle.IsOn); }
        catch (Exception ex) { Console.WriteLine($"[MessageNotificationPage] set audioTip error: {ex}"); }
    }

    private void OnAutoTranslateToggled(object sender, RoutedEventArgs e)
    {
        // There is no _loadingBackend check here because this setting is local and never
        // round-trips to the server.
        if (_autoTranslateToggle is null) return;
        TranslationManager.AutoTranslateEnabled = _autoTranslateToggle.IsOn;
        RebuildMessagesCard();
    }

    private async void OnApproveToggled(object sender, RoutedEventArgs e)
    {
        if (_loadingBackend || _approveToggle is null) return;
        try { await FriendApi.SetManualApproveAsync(ApiClient.Shared, _approveToggle.IsOn); }
        catch (Exception ex) { Console.WriteLine($"[MessageNotificationPage] set manualApprove error: {ex}"); }
    }

    private async Task PickPreferredLanguageAsync()
    {
        try
        {
            var radio = new RadioButtons();
            var currentCode = TranslationManager.UserPreferredLanguage;
            // Defaults to the first entry when the stored code is empty or not in the list. For
            // example, "fr-FR" preselects the first language.
            int selectedIndex = 0;
            for (int i = 0; i < TranslateLanguages.Length; i++)
            {
                radio.Items.Add(TranslateLanguages[i].Name);
                if (string.Equals(TranslateLanguages[i].Code, currentCode, StringComparison.OrdinalIgnoreCase))
                    selectedIndex = i;
            }
            radio.SelectedIndex = selectedIndex;
            var dialog = new ContentDialog
            {
                Title = Loc.T("settings.preferred_lang"),
                Content = radio,
                PrimaryButtonText = Loc.T("common.confirm"),
                CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Primary
            };
            // WinUI 3 dialogs need a XamlRoot to show. The page's own root is used here, so the
            // page must be in the visual tree.
            dialog.XamlRoot = XamlRoot;
            var result = await dialog.ShowAsync();
            // Applies only on confirm and only for an index inside the table. Cancel leaves the
            // preference and label unchanged.
            if (result == ContentDialogResult.Primary && radio.SelectedIndex >= 0 && radio.SelectedIndex < TranslateLanguages.Length)
            {
                var (name, code) = TranslateLanguages[radio.SelectedIndex];
                TranslationManager.UserPreferredLanguage = code;
                // Updates the existing label instead of rebuilding the card.
                if (_prefLangValue is not null) _prefLangValue.Text = name;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MessageNotificationPage] pick language error: {ex}");
        }
    }

    // 以当前偏好语言码映射回展示名；未设置时显示「跟随系统」
    private static string CurrentLanguageLabel()
    {
        var code = TranslationManager.UserPreferredLanguage;
        if (string.IsNullOrEmpty(code)) return Loc.T("settings.language_follow_system");
        // Matching ignores case, so "EN-us" maps to English. An unknown code such as "fr-FR" falls
        // through and is shown as the raw code.
        foreach (var (name, c) in TranslateLanguages)
            if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) return name;
        return code;
    }

    // 黑名单：拉取 id 列表后逐个解析用户信息。
    private async Task LoadBlacklistAsync()
    {
        if (_blacklistHost is null) return;
        // Shows a loading hint until the id list returns. Because both paths clear the host first,
        // a retry or reload never stacks old content.
        _blacklistHost.Children.Clear();
        _blacklistHost.Children.Add(HintText(Loc.T("common.loading")));
        try
        {
            // A null id list is treated as empty, which shows the empty-list hint.
            var ids = await FriendApi.ListBlacklistIdsAsync(ApiClient.Shared) ?? new List<long>();
            _blacklistHost.Children.Clear();
            if (ids.Count == 0)
            {
                _blacklistHost.Children.Add(HintText(Loc.T("win.blacklist.empty")));
                return;
            }
            var rows = new List<FrameworkElement>();
            // Users are resolved one after another in id order, and the card appears only after
            // every row is built. Per-user failures are absorbed inside BuildBlacklistRowAsync, so
            // one bad id does not fail the list.
            foreach (var id in ids) rows.Add(await BuildBlacklistRowAsync(id));
            _blacklistHost.Children.Add(SettingsUi.GroupCard(rows.ToArray()));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MessageNotificationPage] load blacklist error: {ex}");
            _blacklistHost.Children.Clear();
            var stack = new StackPanel { Spacing = 8, Margin = new Thickness(2, 4, 0, 0) };
            stack.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = ex is ApiException a ? a.Message : Loc.T("win.msgnotif.blacklist_load_failed"),
                FontSize = FontSizePreference.Scaled(13)
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            var retry = new Button
            {
                Content = Loc.T("common.retry"),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Retry reruns the whole load, including the loading hint.
            retry.Click += async (_, _) => await LoadBlacklistAsync();
            stack.Children.Add(retry);
            _blacklistHost.Children.Add(stack);
        }
    }

    private async Task<FrameworkElement> BuildBlacklistRowAsync(long userId)
    {
        // If the lookup fails or the user has no nickname, the row shows the numeric id.
        string name = $"ID: {userId}";
        string? avatarUrl = null;
        try
        {
            var user = await FriendApi.FindUserAsync(ApiClient.Shared, userId);
            if (user is not null)
            {
                if (!string.IsNullOrEmpty(user.nickName)) name = user.nickName!;
                // Uses the thumbnail when present, otherwise the full image; either may be null.
                avatarUrl = string.IsNullOrEmpty(user.headImageThumb) ? user.headImage : user.headImageThumb;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MessageNotificationPage] resolve blacklist user {userId} failed: {ex}");
        }

        var grid = new Grid
        {
            Padding = new Thickness(12, 8, 12, 8),
            ColumnSpacing = 12
        };
        // Three columns: avatar at natural width, name filling the remaining space, and the remove
        // button at natural width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = new AvatarView
        {
            Size = 40,
            Name = name,
            Url = avatarUrl,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(avatar);

        var nameText = SettingsUi.Themed(new TextBlock
        {
            Text = name,
            FontSize = FontSizePreference.Scaled(13),
            VerticalAlignment = VerticalAlignment.Center,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        var removeBtn = new Button
        {
            Content = Loc.T("common.remove"),
            FontSize = FontSizePreference.Scaled(12),
            Padding = new Thickness(12, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = userId
        };
        removeBtn.Click += OnRemoveBlacklistClick;
        Grid.SetColumn(removeBtn, 2);
        grid.Children.Add(removeBtn);

        return grid;
    }
    private async void OnRemoveBlacklistClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long uid })
        {
            try
            {
                await FriendApi.RemoveFromBlacklistAsync(ApiClient.Shared, uid);
                // Reloads from the server rather than removing the row locally. If removal throws,
                // the reload is skipped and the list stays as shown.
                await LoadBlacklistAsync();
            }
            catch (Exception ex) { Console.WriteLine($"[MessageNotificationPage] remove blacklist error: {ex}"); }
        }
    }

    private static ToggleSwitch MakeToggle(RoutedEventHandler onToggled)
    {
        // Empty on/off content and zero minimum width let the switch fit the narrow trailing
        // column.
        var toggle = new ToggleSwitch { MinWidth = 0, OnContent = null, OffContent = null };
        toggle.Toggled += onToggled;
        return toggle;
    }

    /// <summary>
    /// Builds a two-column row: title and wrapping subtitle fill the left column, and the trailing
    /// element sits right and vertically centred in an auto-width column. The trailing element's
    /// alignment is overwritten here.
    /// </summary>
    private static Grid RowWithSubtitle(string title, string subtitle, FrameworkElement trailing)
    {
        var grid = new Grid
        {
            Padding = new Thickness(16, 10, 16, 10),
            ColumnSpacing = 10
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        stack.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = title,
            FontSize = FontSizePreference.Scaled(14)
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        stack.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = subtitle,
            FontSize = FontSizePreference.Scaled(12),
            TextWrapping = TextWrapping.Wrap
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        Grid.SetColumn(stack, 0);
        grid.Children.Add(stack);

        trailing.HorizontalAlignment = HorizontalAlignment.Right;
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 1);
        grid.Children.Add(trailing);

        return grid;
    }

    private static Button TransparentRowButton(FrameworkElement content)
    {
        // Stretching both the button and its content makes the whole row clickable, and the
        // transparent, borderless look keeps it looking like a plain card row.
        return new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = content
        };
    }

    private static TextBlock HintText(string text)
    {
        // Used for both the loading and the empty-list hints.
        return SettingsUi.Themed(new TextBlock
        {
            Text = text,
            FontSize = FontSizePreference.Scaled(13),
            Margin = new Thickness(2, 6, 0, 0)
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }
}
