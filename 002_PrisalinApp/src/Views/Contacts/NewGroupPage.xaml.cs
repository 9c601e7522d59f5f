/*
 * Code-behind for a page that builds a new group or an invite list by toggling friends, mirroring
 * a NewGroupViewModel into WinUI controls. The constructor wires view-model property and
 * collection changes to refresh methods. Loaded or navigation starts the view model once, and
 * Unloaded stops it. Checkmarks inside list items are found by walking the visual tree for
 * FontIcons tagged with a long friend id, then restyled from the view model's excluded and
 * selected state. Submit raises Created with the new group id, or Invited in invite mode, and
 * Cancel raises Cancelled.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Database;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace Prisalin.App.Views.Contacts;

public sealed partial class NewGroupPage : Page
{
    public NewGroupViewModel ViewModel { get; }

    const string GlyphChecked = "\uE73E";
    const string GlyphUnchecked = "\uE739";

    /// <summary>
    /// Guards OnLoaded so ViewModel.Start runs at most once, even though both Loaded and
    /// OnNavigatedTo call it.
    /// </summary>
    bool _startedOnce;
    /// <summary>
    /// Raised only while SyncNameBox writes NameBox.Text, so the TextChanged that write triggers is
    /// not echoed back through OnNameEdited.
    /// </summary>
    bool _suppressNameWrite;
    /// <summary>
    /// Separates "still loading" from "loaded but empty"; it becomes true on the first Friends
    /// collection change and is never cleared.
    /// </summary>
    bool _listLoadedOnce;

    public event EventHandler<long>? Created;
    public event EventHandler? Invited;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Copy of ViewModel.SelectedFriends that feeds the chip repeater; RefreshSelection clears and
    /// rebuilds it on every change.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<FriendRecord> _selectedChips = new();

    public NewGroupPage(NewGroupMode mode)
    {
        ViewModel = new NewGroupViewModel(mode);
        InitializeComponent();

        TitleText.Text = ViewModel.Title;
        SubmitButton.Content = ViewModel.SubmitLabel;
        CancelButton.Content = Prisalin.App.Platform.Loc.T("common.cancel");
        NameBox.PlaceholderText = Prisalin.App.Platform.Loc.T("win.contacts.group_name_placeholder");
        EmptyStateText.Text = Prisalin.App.Platform.Loc.T("win.contacts.no_friends_to_invite");

        NameRow.Visibility = mode.IsInvite ? Visibility.Collapsed : Visibility.Visible;

        FriendList.ItemsSource = ViewModel.Friends;
        SelectedRepeater.ItemsSource = _selectedChips;

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Any Friends change marks the list as loaded, and any SelectedIds change rebuilds the
        // chips, the submit state and the checkmarks.
        ViewModel.Friends.CollectionChanged += (_, _) => RefreshList();
        ViewModel.SelectedIds.CollectionChanged += (_, _) => RefreshSelection();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_startedOnce) return;
        _startedOnce = true;
        try
        {
            UpdateStateVisibility();
            ViewModel.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] start error: {ex}");
        }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Whichever of navigation or Loaded arrives first starts the view model; the later call
        // returns early at the _startedOnce check.
        OnLoaded(this, new RoutedEventArgs());
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stop runs on every Unloaded, but _startedOnce is not reset, so a later Loaded does
            // not call Start again.
            ViewModel.Stop();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] stop error: {ex}");
        }
    }

    void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
        }
        else
        {
            // When PropertyChanged arrives off the UI thread, the update is queued on the page's
            // dispatcher, because controls may only be touched from their own thread.
            DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
        }
    }

    void HandleVmChange(string? propertyName)
    {
        try
        {
            switch (propertyName)
            {
                case nameof(NewGroupViewModel.CanSubmit):
                    SubmitButton.IsEnabled = ViewModel.CanSubmit;
                    break;
                case nameof(NewGroupViewModel.IsSubmitting):
                    // The submit button is re-read from CanSubmit here as well, alongside showing
                    // or hiding the overlay.
                    SubmitButton.IsEnabled = ViewModel.CanSubmit;
                    SubmittingOverlay.Visibility = ViewModel.IsSubmitting
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                case nameof(NewGroupViewModel.ErrorMessage):
                    UpdateError();
                    break;
                case nameof(NewGroupViewModel.NameDraft):
                    SyncNameBox();
                    break;
                case nameof(NewGroupViewModel.SelectedFriends):
                    RefreshSelection();
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] vm change error: {ex}");
        }
    }

    void SyncNameBox()
    {
        // If the text already matches, which is the case when the draft changed because the user
        // typed, nothing is written back to the box.
        if (NameBox.Text == ViewModel.NameDraft) return;
        _suppressNameWrite = true;
        NameBox.Text = ViewModel.NameDraft;
        _suppressNameWrite = false;
    }

    void RefreshList()
    {
        _listLoadedOnce = true;
        UpdateStateVisibility();
        RefreshCheckmarks();
    }

    void RefreshSelection()
    {
        _selectedChips.Clear();
        foreach (var f in ViewModel.SelectedFriends)
        {
            _selectedChips.Add(f);
        }
        SelectedRepeater.Visibility = _selectedChips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.IsEnabled = ViewModel.CanSubmit;
        RefreshCheckmarks();
    }

    void RefreshCheckmarks()
    {
        try
        {
            foreach (var icon in FindCheckIcons(FriendList))
            {
                if (icon.Tag is not long friendId) continue;
                ApplyCheckIcon(icon, friendId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] refresh checkmarks error: {ex}");
        }
    }

    void ApplyCheckIcon(FontIcon icon, long friendId)
    {
        // Excluded wins over selected. An excluded friend shows a checkmark in translucent grey
        // (alpha 102) at half opacity, whether or not it is selected.
        bool excluded = ViewModel.IsExcluded(friendId);
        bool selected = ViewModel.IsSelected(friendId);

        if (excluded)
        {
            icon.Glyph = GlyphChecked;
            icon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 136, 136, 136));
            icon.Opacity = 0.5;
        }
        else if (selected)
        {
            icon.Glyph = GlyphChecked;
            icon.Foreground = BrandBrush();
            icon.Opacity = 1.0;
        }
        else
        {
            icon.Glyph = GlyphUnchecked;
            icon.Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            icon.Opacity = 1.0;
        }
    }

    static Brush BrandBrush()
    {
        return (Brush)Application.Current.Resources["BrandBrush"];
    }

    /// <summary>
    /// A depth-first recursive walk that yields lazily. It also descends into the children of
    /// matching icons, and any FontIcon whose Tag holds a long counts as a checkmark.
    /// </summary>
    static System.Collections.Generic.IEnumerable<FontIcon> FindCheckIcons(DependencyObject root)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FontIcon fontIcon && fontIcon.Tag is long)
            {
                yield return fontIcon;
            }

            foreach (var nested in FindCheckIcons(child))
            {
                yield return nested;
            }
        }
    }

    void UpdateStateVisibility()
    {
        // With zero friends before any Friends change, the loading ring shows. After a change that
        // leaves zero, the empty state shows. Any friends show the list.
        if (ViewModel.Friends.Count == 0 && !_listLoadedOnce)
        {
            LoadingRing.Visibility = Visibility.Visible;
            LoadingRing.IsActive = true;
            FriendList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
        }
        else if (ViewModel.Friends.Count == 0)
        {
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingRing.IsActive = false;
            EmptyState.Visibility = Visibility.Visible;
            FriendList.Visibility = Visibility.Collapsed;
        }
        else
        {
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingRing.IsActive = false;
            EmptyState.Visibility = Visibility.Collapsed;
            FriendList.Visibility = Visibility.Visible;
        }
    }

    void UpdateError()
    {
        var msg = ViewModel.ErrorMessage;
        // A null or empty message leaves the bar as it is. The bar is only closed by the user,
        // which reaches OnErrorBarClosed.
        if (!string.IsNullOrEmpty(msg))
        {
            ErrorBar.Message = msg;
            ErrorBar.IsOpen = true;
        }
    }

    void OnErrorBarClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Closing the bar lets the view model clear its error, so a later error raises the
        // ErrorMessage change again.
        ViewModel.ConsumeError();
    }

    void OnFriendClick(object sender, ItemClickEventArgs e)
    {
        try
        {
            if (e.ClickedItem is not FriendRecord f) return;
            // Clicks on excluded friends are ignored, matching their greyed checkmark.
            if (ViewModel.IsExcluded(f.friendId)) return;
            ViewModel.Toggle(f.friendId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] friend click error: {ex}");
        }
    }

    void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressNameWrite) return;
        // A null Text is passed to the view model as an empty string.
        ViewModel.OnNameEdited(NameBox.Text ?? "");
    }

    void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Because this is async void, an exception would otherwise escape to the dispatcher, so
    /// everything is caught and logged here.
    /// </summary>
    async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var (success, groupId) = await ViewModel.SubmitAsync();
            // On failure no event is raised and the page stays open.
            if (!success) return;

            if (ViewModel.Mode.IsInvite)
            {
                Invited?.Invoke(this, EventArgs.Empty);
            }
            else if (groupId is { } gid)
            {
                Created?.Invoke(this, gid);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewGroupPage] submit error: {ex}");
        }
    }
}
