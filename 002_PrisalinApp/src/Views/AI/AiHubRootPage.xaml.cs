/*
 * Shows an AI hub with fixed avatar and tutor cards above a list of assistant rows that is built
 * in code from the view model's Assistants collection. The constructor applies localized text and
 * subscribes to view model property and collection changes. Navigation picks up an optional
 * chat-opening callback, sets a time-of-day greeting and starts loading. View model changes are
 * moved onto the UI thread and drive the loading ring, the error panel, the enabling overlay and
 * error dialogs. Tapping a row opens chat for an enabled assistant, or asks for confirmation and
 * enables the assistant first.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Prisalin.App.Platform;
using Prisalin.App.Views.AI.Avatar;
using Prisalin.App.Views.AI.Settings;
using Prisalin.App.Views.AI.Tutor;
using Prisalin.Core.Ai;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.AI;

/// <summary>
/// AI Hub — landing page showing available assistants.
/// Fixed avatar/tutor cards + dynamic assistant list from the view model.
/// </summary>
public sealed partial class AiHubRootPage : Page
{
    /// <summary>
    /// Created with the page; every loading, error and row state shown below is read from this
    /// instance.
    /// </summary>
    public AiHubViewModel ViewModel { get; } = new();
    /// <summary>
    /// Set only when the navigation parameter is an AiHubContext; while it is null, tapping an
    /// assistant never opens a chat.
    /// </summary>
    private Action<long>? _openAssistantChat;

    public AiHubRootPage()
    {
        InitializeComponent();
        ApplyLocalizedText();
        ViewModel.PropertyChanged += OnVmChanged;
        // Any change to the collection rebuilds every row from scratch rather than patching single
        // rows.
        ViewModel.Assistants.CollectionChanged += (_, _) => RebuildRows();
    }

    private void ApplyLocalizedText()
    {
        SubtitleText.Text = Loc.T("win.ai.hub_subtitle");
        VoiceCardTitle.Text = Loc.T("win.ai.voice_card_title");
        VoiceCardSub.Text = Loc.T("win.ai.voice_card_sub");
        HoldToTalkHint.Text = Loc.T("win.ai.hold_to_talk");
        TutorCardName.Text = Loc.T("win.ai.tutor_card_name");
        TutorCardSub.Text = Loc.T("win.ai.tutor_card_sub");
        AssistantsSectionText.Text = Loc.T("ai.assistants_section");
        AssistantsErrorText.Text = Loc.T("win.ai.assistants_load_failed");
        AssistantsRetryButton.Content = Loc.T("ai.settings_retry");
        EnablingText.Text = Loc.T("ai.enabling");
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is AiHubContext context)
        {
            _openAssistantChat = context.OpenAssistantChat;
        }
        // SyncLoading runs before the load starts so the ring, error panel and card already match
        // the view model's current state.
        SetGreeting();
        SyncLoading();
        await ViewModel.LoadAsync();
    }

    private void SetGreeting()
    {
        // Uses local time: hours 5–11 give the morning text and 12–17 the afternoon text, and
        // every other hour, such as 3 a.m. or 22:00, falls through to the evening text.
        var hour = DateTime.Now.Hour;
        GreetingText.Text = hour is >= 5 and < 12 ? Loc.T("ai.greeting_morning")
            : hour is >= 12 and < 18 ? Loc.T("ai.greeting_afternoon")
            : Loc.T("ai.greeting_evening");
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may arrive on another thread, and controls may only be touched on the
        // page's dispatcher thread, so off-thread notifications are queued there.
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
    /// Property names are matched as plain strings; any exception, including one from the error
    /// dialog, is logged to the console instead of escaping this async void handler.
    /// </summary>
    private async void HandleVmChange(string? prop)
    {
        try
        {
            if (prop is "IsLoading" or "LoadFailed")
            {
                SyncLoading();
            }
            else if (prop == "Enabling")
            {
                EnablingOverlay.Visibility = ViewModel.Enabling ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (prop == "EnableError" && ViewModel.EnableError is { } message)
            {
                await ShowErrorAsync(message);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiHubRootPage] vm change error: {ex}");
        }
    }

    private void SyncLoading()
    {
        var loading = ViewModel.IsLoading;
        var failed = ViewModel.LoadFailed;
        LoadingRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ErrorHost.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        // The card appears only after a successful load with at least one assistant, so a finished
        // load that returns zero assistants hides both the card and the error panel.
        AssistantsCard.Visibility = !loading && !failed && ViewModel.Assistants.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // MARK: - Dynamic rows

    private readonly record struct Meta(int Glyph, Windows.UI.Color Color, string Title, string Sub, string? SettingKind);

    /// <summary>
    /// Turns an icon code point into the string form that FontIcon.Glyph takes.
    /// </summary>
    private static string G(int codepoint) => char.ConvertFromUtf32(codepoint);

    private const int GlyphCalendar = 0xE787;
    private const int GlyphSparkle = 0xE734;
    private const int GlyphGear = 0xE713;
    private const int GlyphChevron = 0xE76C;

    /// <summary>
    /// Only "schedule" and "biz" get a settings kind; any other kind, including an unknown one,
    /// gets the general look with the fixed title "Prisalin" and a null SettingKind, so its row has
    /// no settings button.
    /// </summary>
    private static Meta MetaOf(string kind) => kind switch
    {
        "schedule" => new Meta(GlyphCalendar, ColorHelper.FromArgb(255, 0x25, 0xD3, 0x66), Loc.T("ai.cap_schedule"), Loc.T("win.ai.schedule_sub"), "schedule"),
        "biz" => new Meta(GlyphSparkle, ColorHelper.FromArgb(255, 0x5B, 0x8C, 0xFF), Loc.T("ai.cap_biz"), Loc.T("win.ai.biz_sub"), "biz"),
        _ => new Meta(GlyphSparkle, ColorHelper.FromArgb(255, 0x25, 0xD3, 0x66), "Prisalin", Loc.T("win.ai.general_assistant_sub"), null),
    };

    private void RebuildRows()
    {
        // Rows are discarded and recreated each time, so handlers attached in BuildRow belong only
        // to the current set.
        AssistantsHost.Children.Clear();
        var list = ViewModel.Assistants;
        for (var i = 0; i < list.Count; i++)
        {
            AssistantsHost.Children.Add(BuildRow(list[i]));
            // Dividers go between rows but not after the last one: three assistants give five
            // children (row, divider, row, divider, row).
            if (i < list.Count - 1)
            {
                AssistantsHost.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(64, 0, 0, 0),
                    Background = (Brush)Application.Current.Resources["DividerBrush"],
                });
            }
        }
        // Card visibility depends on the assistant count, so it is refreshed after every rebuild.
        SyncLoading();
    }

    private UIElement BuildRow(AIAssistant a)
    {
        var meta = MetaOf(a.kind);

        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(16, 14, 16, 14),
        };
        // Four columns: icon badge, text stretching over the free width, an optional settings
        // button, and the chevron; the Auto third column takes no width when no settings button is
        // added.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBadge = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(WithAlpha(meta.Color, 0x29)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = G(meta.Glyph), FontSize = 20, Foreground = new SolidColorBrush(meta.Color) },
        };
        Grid.SetColumn(iconBadge, 0);

        var textPanel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock
        {
            Text = meta.Title,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = meta.Sub,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        });
        Grid.SetColumn(textPanel, 1);

        if (meta.SettingKind is { } kind)
        {
            var settingsBtn = new Button
            {
                Width = 36, Height = 36,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new FontIcon
                {
                    Glyph = G(GlyphGear),
                    FontSize = 16,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                },
                Tag = kind,
            };
            ToolTipService.SetToolTip(settingsBtn, Loc.T("win.ai.settings_tooltip"));
            // The lambda captures kind, so each settings button opens the page for its own row.
            settingsBtn.Click += (_, _) => OpenSetting(kind);
            Grid.SetColumn(settingsBtn, 2);
            grid.Children.Add(settingsBtn);
        }

        var chevron = new FontIcon
        {
            Glyph = G(GlyphChevron),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        };
        Grid.SetColumn(chevron, 3);

        grid.Children.Add(iconBadge);
        grid.Children.Add(textPanel);
        grid.Children.Add(chevron);

        // The whole grid sits inside a transparent, borderless button so the entire row is one
        // click target.
        var button = new Button
        {
            Content = grid,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Tag = a,
        };
        button.Click += (_, _) => HandleAssistantTap(a);
        return button;
    }

    private async void HandleAssistantTap(AIAssistant a)
    {
        try
        {
            // enabled is compared with true, so false and null both go to the enable confirmation.
            if (a.enabled == true)
            {
                _openAssistantChat?.Invoke(a.userId);
                return;
            }

            // The dialog title uses the same title that MetaOf gives the row; XamlRoot must be set
            // for a ContentDialog to show in a WinUI 3 window.
            var dialog = new ContentDialog
            {
                Title = Loc.TF("win.ai.enable_confirm_title", MetaOf(a.kind).Title),
                Content = Loc.T("win.ai.enable_message"),
                PrimaryButtonText = Loc.T("ai.enable_confirm"),
                CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
            // Chat opens only when EnableAsync returns true; on false the tap ends here without
            // opening anything.
            var ok = await ViewModel.EnableAsync(a);
            if (ok)
            {
                _openAssistantChat?.Invoke(a.userId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiHubRootPage] assistant tap error: {ex}");
        }
    }

    private void OpenSetting(string kind)
    {
        try
        {
            // Kinds other than "schedule" and "biz" navigate nowhere.
            if (kind == "schedule")
            {
                Frame?.Navigate(typeof(ScheduleSecretarySettingsPage));
            }
            else if (kind == "biz")
            {
                Frame?.Navigate(typeof(BizAssistantSettingsPage));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiHubRootPage] open setting error: {ex}");
        }
    }

    // Fixed prisalin card
    private void OnAvatarCardClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Prisalin mode is passed with no tutor level and no reassess callback.
            Frame?.Navigate(typeof(AvatarChatPage), new AvatarChatArgs(AvatarChatViewModel.Mode.Prisalin, null, null));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiHubRootPage] open avatar error: {ex}");
        }
    }

    // Fixed tutor card
    private void OnTutorCardClick(object sender, RoutedEventArgs e) => OpenTutor();

    private void OpenTutor()
    {
        // A null or empty stored level sends the user to the assessment first; otherwise the tutor
        // opens directly with the saved level.
        var stored = TutorLevelStore.Get();
        if (string.IsNullOrEmpty(stored))
        {
            Frame?.Navigate(typeof(TutorAssessmentPage), new TutorAssessmentArgs(OnTutorAssessed));
        }
        else
        {
            OpenAvatarTutor(stored);
        }
    }

    private void OnTutorAssessed(string level)
    {
        TutorLevelStore.Set(level);
        // Going back first takes the assessment page off the frame before the avatar chat is
        // pushed, so the chat is not stacked on top of it.
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
        OpenAvatarTutor(level);
    }

    private void OpenAvatarTutor(string level)
    {
        Frame?.Navigate(typeof(AvatarChatPage),
            new AvatarChatArgs(AvatarChatViewModel.Mode.Tutor, level, OnReassess));
    }

    private void OnReassess()
    {
        // Clearing the stored level makes OpenTutor find it empty and start the assessment again;
        // going back first leaves the avatar chat page before that.
        TutorLevelStore.Set(null);
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
        OpenTutor();
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        // Visibility is not set here; the loading and error state update through the view model's
        // property notifications.
        await ViewModel.LoadAsync();
    }

    private async Task ShowErrorAsync(string message)
    {
        try
        {
            // The message is cleared before the dialog shows, so a later error, even with the same
            // text, is a new value that can trigger another dialog.
            ViewModel.EnableError = null;
            var dialog = new ContentDialog
            {
                Title = Loc.T("ai.alert_title"),
                Content = message,
                CloseButtonText = Loc.T("common.ok"),
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiHubRootPage] show error failed: {ex}");
        }
    }

    /// <summary>
    /// Keeps the red, green and blue channels of c and replaces only its alpha.
    /// </summary>
    private static Windows.UI.Color WithAlpha(Windows.UI.Color c, byte a)
        => ColorHelper.FromArgb(a, c.R, c.G, c.B);
}
