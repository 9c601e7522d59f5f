/*
 * Shows the shared beauty settings as chip buttons, sliders and percent labels, and writes user
 * edits back into BeautyStore.Shared. On load it builds the chips once, subscribes to the store's
 * Changed event and renders the current settings. It unsubscribes on unload. Preset, style and
 * engine chips and the sliders each store a modified copy of Current. Render repaints everything
 * from a settings value. While it runs, _suppress is set so that slider changes made by code are
 * not written back to the store. Pro chips only change which pro parameter the pro slider edits.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Controls;

public sealed partial class BeautyPanel : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Each chip array must be as long as its label array, because BuildChips fills one button per
    /// label index and Render walks the whole array.
    /// </summary>
    private readonly Button[] _presetChips = new Button[4];
    private readonly Button[] _styleChips = new Button[2];
    private readonly Button[] _engineChips = new Button[2];
    private readonly Button[] _proChips = new Button[BeautySettings.ProParamCount];
    /// <summary>
    /// This is local UI state, an index into ProLabels and the store's pro parameters. It starts at
    /// 0, so the first pro chip begins selected.
    /// </summary>
    private int _selectedPro;
    /// <summary>
    /// This stays true only inside Render, so the slider ValueChanged events raised by its own
    /// assignments are ignored.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Loaded can fire again after the panel is unloaded and reattached, and this flag keeps the
    /// rows from gaining duplicate buttons.
    /// </summary>
    private bool _built;

    private static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(0xFF, 0x25, 0xD3, 0x66);
    private static readonly Windows.UI.Color ChipBg = Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// This array runs parallel to Presets, so the label at index i names Presets[i].
    /// </summary>
    private static readonly string[] PresetLabels = { "关", "自然", "标准", "浓" };
    private static readonly BeautySettings.Preset[] Presets =
    { BeautySettings.Preset.Off, BeautySettings.Preset.Natural, BeautySettings.Preset.Standard, BeautySettings.Preset.Strong };
    private static readonly string[] StyleLabels = { "光滑", "自然" };
    private static readonly string[] EngineLabels = { "轻量", "专业" };
    private static readonly string[] ProLabels = { "大眼", "瘦脸", "V脸", "瘦鼻", "亮眼", "白牙" };

    public BeautyPanel()
    {
        this.InitializeComponent();
        // Subscribing in Loaded and unsubscribing in Unloaded stops the shared store from holding
        // handlers of a panel that is out of the tree.
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        BuildChips();
        BeautyStore.Shared.Changed += OnStoreChanged;
        Render(BeautyStore.Shared.Current);
    }

    private void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        BeautyStore.Shared.Changed -= OnStoreChanged;
    }

    private void OnStoreChanged(BeautySettings s)
    {
        // Changed may be raised off the UI thread, so the render is run directly only when this
        // thread owns the dispatcher and is queued otherwise.
        if (this.DispatcherQueue.HasThreadAccess) Render(s);
        else this.DispatcherQueue.TryEnqueue(() => Render(s));
    }

    private void BuildChips()
    {
        if (_built) return;
        _built = true;

        for (int i = 0; i < Presets.Length; i++)
        {
            // All iterations share one for-loop variable, so each closure captures its own copy,
            // or every chip would see the final index.
            int idx = i;
            _presetChips[i] = MakeChip(PresetLabels[i], () =>
                BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithPreset(Presets[idx])));
            PresetRow.Children.Add(_presetChips[i]);
        }

        for (int i = 0; i < StyleLabels.Length; i++)
        {
            int idx = i;
            _styleChips[i] = MakeChip(StyleLabels[i], () =>
                BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithStyle(idx)));
            StyleRow.Children.Add(_styleChips[i]);
        }

        for (int i = 0; i < EngineLabels.Length; i++)
        {
            int idx = i;
            _engineChips[i] = MakeChip(EngineLabels[i], () =>
                BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithEngine(idx)));
            EngineRow.Children.Add(_engineChips[i]);
        }

        for (int i = 0; i < ProLabels.Length; i++)
        {
            int idx = i;
            _proChips[i] = MakeChip(ProLabels[i], () =>
            {
                _selectedPro = idx;
                // No store update happens here, so the chips must be repainted directly to show
                // the new selection.
                Render(BeautyStore.Shared.Current);
            });
            ProChipsRow.Children.Add(_proChips[i]);
        }
    }

    private static Button MakeChip(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 13,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(0),
            MinWidth = 0,
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void Render(BeautySettings s)
    {
        _suppress = true;
        try
        {
            // The preset highlight comes from the actual values, so moving a slider can change
            // which preset chip is lit.
            var preset = s.MatchedPreset();
            for (int i = 0; i < _presetChips.Length; i++)
                Style(_presetChips[i], preset == Presets[i]);
            for (int i = 0; i < _styleChips.Length; i++)
                Style(_styleChips[i], s.Style == i);
            for (int i = 0; i < _engineChips.Length; i++)
                Style(_engineChips[i], s.Engine == i);

            // Setting Value raises ValueChanged, and _suppress keeps these assignments from
            // flowing back through the handlers into the store.
            SmoothSlider.Value = s.BeautyLevel;
            WhitenSlider.Value = s.WhitenessLevel;
            RuddySlider.Value = s.RuddyLevel;
            SmoothValue.Text = Percent09(s.BeautyLevel);
            WhitenValue.Text = Percent09(s.WhitenessLevel);
            RuddyValue.Text = Percent09(s.RuddyLevel);

            bool pro = s.Engine == BeautySettings.EnginePro;
            ProSection.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
            // Pro chips and the pro slider are refreshed only while the section is visible, and
            // switching the engine to pro triggers a full Render that fills them.
            if (pro)
            {
                for (int i = 0; i < _proChips.Length; i++)
                    Style(_proChips[i], _selectedPro == i, s.ProValue(i) > 0);
                ProLabel.Text = ProLabels[_selectedPro];
                ProSlider.Value = s.ProValue(_selectedPro);
                ProValue.Text = s.ProValue(_selectedPro) + "%";
            }
        }
        finally
        {
            // Because this reset is in finally, an exception during rendering cannot leave the
            // slider handlers muted.
            _suppress = false;
        }
    }

    private static void Style(Button b, bool selected, bool active = false)
    {
        if (selected)
        {
            b.Background = new SolidColorBrush(Green);
            b.Foreground = new SolidColorBrush(Colors.White);
        }
        else
        {
            b.Background = new SolidColorBrush(ChipBg);
            b.Foreground = new SolidColorBrush(active ? Green : Colors.White);
        }
    }

    /// <summary>
    /// The level is scaled to a rounded percentage of MaxLevel; with a maximum of 9, a level of 4
    /// gives 44.44, which is shown as 44%.
    /// </summary>
    private static string Percent09(int v) => (int)Math.Round(v * 100.0 / BeautySettings.MaxLevel) + "%";

    private void OnSmoothChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    { if (!_suppress) BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithBeautyLevel((int)Math.Round(e.NewValue))); }

    private void OnWhitenChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    { if (!_suppress) BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithWhitenessLevel((int)Math.Round(e.NewValue))); }

    private void OnRuddyChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    { if (!_suppress) BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithRuddyLevel((int)Math.Round(e.NewValue))); }

    private void OnProChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    { if (!_suppress) BeautyStore.Shared.Update(BeautyStore.Shared.Current.WithProParam(_selectedPro, (int)Math.Round(e.NewValue))); }
}
