/*
 * Loads the system messages when the control is loaded or on retry, sorts them by descending
 * sequence number and renders each one as a tappable card inside ListHost. The page shows one of
 * four states (loading, empty, error or list), and Show collapses the other three, so each path
 * through LoadAsync ends by calling it. A single _loading flag, set and cleared only by LoadAsync,
 * stops a retry click from starting a second fetch while one is running. Each card whose message
 * has an id opens SystemMessageDetailPage through SettingsNav.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Prisalin.App.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Windows.UI;

namespace Prisalin.App.Views.Settings
{
    /// <summary>
    /// "系统消息" list: rows show the cover thumbnail (52, falling back to a megaphone glyph),
    /// title (bold 15), intro (13, 2 lines) and publish time. Tapping a row opens the message detail.
    /// </summary>
    public sealed partial class SystemMessagePage : UserControl
    {
        /// <summary>
        /// Blocks LoadAsync from re-entering. It is cleared in finally, so a failed load still
        /// allows a retry.
        /// </summary>
        private bool _loading;

        public SystemMessagePage()
        {
            InitializeComponent();
            HeaderTitle.Text = Loc.T("sysmsg.nav");
            LoadingText.Text = Loc.T("common.loading");
            EmptyState.Text = Loc.T("sysmsg.empty");
            RetryButton.Content = Loc.T("common.retry");
            // The task is discarded instead of awaited, which is harmless because LoadAsync
            // catches its own exceptions. Loaded fires again each time the control re-enters the
            // visual tree, and each time starts a new fetch.
            Loaded += (_, _) => _ = LoadAsync();
        }

        private void OnBack(object sender, RoutedEventArgs e) =>
            SettingsNav.Go(new GeneralPage());

        /// <summary>
        /// LoadAsync handles its own errors, so awaiting it here does not throw into this async
        /// void handler.
        /// </summary>
        private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // A call made while another load is in flight returns at once and leaves the visible
            // state unchanged.
            if (_loading) return;
            _loading = true;
            Show(LoadingState);
            try
            {
                // A null result becomes an empty list, so it ends in the empty state instead of
                // throwing.
                var items = await SystemMessageApi.LoadSystemMessagesAsync(ApiClient.Shared, 0L)
                            ?? new List<SystemMessageVo>();
                // A null SeqNo sorts as 0. For example, SeqNo values 5, null and 9 render in the
                // order 9, 5, null.
                var messages = items.OrderByDescending(x => x.SeqNo ?? 0).ToList();
                // On the empty path ListHost is not cleared, so earlier rows stay in the tree but
                // are hidden with ListScroller.
                if (messages.Count == 0) { Show(EmptyState); return; }

                ListHost.Children.Clear();
                foreach (var m in messages)
                    ListHost.Children.Add(BuildItem(m));
                Show(ListScroller);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SystemMessagePage] load error: {ex}");
                // An ApiException shows its own message. Any other failure shows generic localized
                // text, and the full exception goes only to the console.
                ErrorText.Text = ex is ApiException ae ? ae.Message : Loc.T("win.sysmsg.load_failed");
                Show(ErrorState);
            }
            finally
            {
                _loading = false;
            }
        }

        private FrameworkElement BuildItem(SystemMessageVo m)
        {
            var grid = new Grid { Padding = new Thickness(12), ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // cover (52, 圆角 8) or the fallback glyph.
            var avatarHost = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Top,
            };
            SettingsUi.Themed(avatarHost, Border.BackgroundProperty, "DividerBrush");
            // BuildItem runs inside LoadAsync's try block. If the cover URL is not an absolute
            // URI, new Uri throws and the whole list ends in the error state.
            if (!string.IsNullOrEmpty(m.coverUrl))
            {
                avatarHost.Child = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(m.coverUrl)),
                };
                avatarHost.Background = null;
            }
            else
            {
                avatarHost.Child = AndroidVectorIcons.Make(
                    "M18,11l-1.5,0l0,2l1.5,0l0,-2zM16,15.61l1.2,1.6c0.3,-0.22 0.66,-0.5 0.96,-0.72c-0.28,-0.4 -0.7,-0.98 -0.96,-1.34c-0.3,0.22 -0.9,0.68 -1.2,0.46zM17.2,7.51c-0.3,-0.22 -0.66,-0.5 -0.96,-0.72l-1.2,1.6c0.3,0.22 0.9,0.68 1.2,0.46c0.26,-0.36 0.68,-0.94 0.96,-1.34zM3,10c-0.55,0 -1,0.45 -1,1l0,2c0,0.55 0.45,1 1,1l1,0l0,4l2,0l0,-4l1,0l5,3l0,-13l-5,3l-4,0zM14.5,12c0,-1.33 -0.58,-2.53 -1.5,-3.35l0,6.69c0.92,-0.81 1.5,-2.01 1.5,-3.34z",
                    "#8E8E93", 26);
            }
            Grid.SetColumn(avatarHost, 0);
            grid.Children.Add(avatarHost);

            var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            // An empty title falls back to the page's own nav label and is trimmed to one line.
            texts.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = string.IsNullOrEmpty(m.title) ? Loc.T("sysmsg.nav") : m.title,
                FontSize = FontSizePreference.Scaled(15),
                FontWeight = FontWeights.SemiBold,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
            // When the intro is empty, its row is left out entirely, so the card holds only the
            // title and the time.
            if (!string.IsNullOrEmpty(m.intro))
                texts.Children.Add(SettingsUi.Themed(new TextBlock
                {
                    Text = m.intro,
                    FontSize = FontSizePreference.Scaled(13),
                    MaxLines = 2,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            // publish time, shown as yyyy-MM-dd HH:mm.
            texts.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = FormatTime(m.sendTime),
                FontSize = FontSizePreference.Scaled(11),
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = grid };
            SettingsUi.Themed(card, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            SettingsUi.Themed(card, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            // The button is stretched, transparent and has no padding or border. This makes the
            // whole card the click target without changing how it looks.
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Content = card,
            };
            // A message without an id still renders but gets no click handler. The title is passed
            // as is, even when empty, so the detail page gets no fallback.
            if (m.id is long mid)
                btn.Click += (_, _) => SettingsNav.Go(new SystemMessageDetailPage(mid, m.title));
            return btn;
        }

        private static string FormatTime(long? epochMs)
        {
            // Null, zero and negative timestamps give an empty string. Values outside the range
            // FromUnixTimeMilliseconds accepts throw, and the catch also turns them into an empty
            // string.
            if (epochMs is null or <= 0) return "";
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(epochMs.Value)
                                     .ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            catch { return ""; }
        }

        private void Show(FrameworkElement visible)
        {
            // All four state elements are collapsed before the chosen one is shown. Every caller
            // passes one of these four, so exactly one is visible after each call.
            LoadingState.Visibility = EmptyState.Visibility =
                ErrorState.Visibility = ListScroller.Visibility = Visibility.Collapsed;
            visible.Visibility = Visibility.Visible;
        }
    }
}
