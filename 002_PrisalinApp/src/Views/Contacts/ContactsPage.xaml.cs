/*
 * Shows the contact list in grouped sections, with a search filter, a badge for pending received
 * requests, and loading and empty states; it also raises events for row selection and the header
 * buttons. The constructor sets localized labels and subscribes to the ViewModel's
 * PropertyChanged. Whichever of Loaded or OnNavigatedTo comes first then runs the one-time setup
 * that builds the list source and starts the ViewModel. Later ViewModel notifications are moved
 * onto the UI thread and routed by property name. The trimmed search text in _searchText is shared
 * by the source rebuild and the visibility logic.
 */
namespace Prisalin.App.Views.Contacts
{
    using global::Prisalin.App.Views.Contacts;
    using Microsoft.UI;
    using Microsoft.UI.Windowing;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Automation;
    using Microsoft.UI.Xaml.Automation.Peers;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Controls.Primitives;
    using Microsoft.UI.Xaml.Data;
    using Microsoft.UI.Xaml.Documents;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Markup;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Media.Animation;
    using Microsoft.UI.Xaml.Navigation;
    using Microsoft.UI.Xaml.Shapes;
    using Microsoft.Web.WebView2.Core;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Foundation.Collections;
    using Windows.Media.AppBroadcasting;
    using Windows.System;
    using Windows.UI.ApplicationSettings;
    using Windows.UI.Notifications;
    using Windows.UI.Shell;
    using Windows.UI.StartScreen;
    using Windows.UI.Text;
    using Prisalin.Core.Database;
    using Prisalin.Core.ViewModels;
    
    
    /// <summary>
    /// ContactsPage
    /// </summary>
    public sealed partial class ContactsPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        
        /// <summary>
        /// Occurs when the user selects a friend row. Delivers the selected
        /// FriendRecord.
        /// </summary>
        public event System.EventHandler<Prisalin.Core.Database.FriendRecord>? ContactSelected;

        /// <summary>
        /// These three events are raised only by the button handlers at the end of the class, so
        /// navigating to new friends, groups or add-friend is left to whoever subscribes.
        /// </summary>
        public event System.EventHandler? NewFriendsRequested;
        public event System.EventHandler? GroupsRequested;
        public event System.EventHandler? AddFriendRequested;

        /// <summary>
        /// The backing ViewModel.
        /// </summary>
        public Prisalin.Core.ViewModels.ContactsViewModel ViewModel { get; } = new Prisalin.Core.ViewModels.ContactsViewModel();
        /// <summary>
        /// Set on the first call to EnsureStartedAsync and never reset, so setup runs at most once
        /// per page instance, even if the page is loaded or navigated to again.
        /// </summary>
        private bool _startedOnce;
        /// <summary>
        /// Holds the trimmed search box text; an empty string means no filter is applied.
        /// </summary>
        private string _searchText = "";
        
        public ContactsPage()
        {
            // Must run before the assignments below, because the named elements such as TitleText
            // only exist once the markup has been loaded.
            this.InitializeComponent();

            this.TitleText.Text              = Prisalin.App.Platform.Loc.T("contacts.title");
            global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(this.AddFriendButton, Prisalin.App.Platform.Loc.T("contacts.add_nav"));
            this.SearchBox.PlaceholderText   = Prisalin.App.Platform.Loc.T("win.contacts.search_contacts");
            this.NewFriendsText.Text         = Prisalin.App.Platform.Loc.T("contacts.new_friends");
            this.GroupsText.Text             = Prisalin.App.Platform.Loc.T("contacts.group_chat");
            this.EmptyStateText.Text         = Prisalin.App.Platform.Loc.T("win.contacts.no_contacts");
            this.RetryButton.Content         = Prisalin.App.Platform.Loc.T("common.retry");

            // The page subscribes here, before ViewModel.Start is called in EnsureStartedAsync, so
            // notifications raised during or after Start reach the handler.
            this.ViewModel.PropertyChanged += this.OnViewModelPropertyChanged;

            // Start observing + refreshing as soon as the page is live in the
            // tree.
            this.Loaded += this.OnLoaded;
        }
        
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded and OnNavigatedTo can both arrive; the second call simply returns because of
            // _startedOnce.
            await this.EnsureStartedAsync();
        }

        /// <summary>
        /// Also called when this page is navigated to. Safe to run both paths:
        /// _startedOnce gates the work to a single run.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            await this.EnsureStartedAsync();
        }

        /// <summary>
        /// Idempotent first-time setup: build the grouped source from the
        /// (possibly already-populated) Sections, and kick off the ViewModel's
        /// live observer/refresh.
        /// </summary>
        private async Task EnsureStartedAsync()
        {
            if (this._startedOnce)
            {
                return;
            }
            // The flag is set before any work, so if Start throws below, the setup is not
            // attempted again.
            this._startedOnce = true;

            // Build the grouped source from the ViewModel's current Sections;
            // later data arrives via the Sections PropertyChanged below.
            this.RebuildGroupedSource();
            // If Sections is already filled, the list becomes visible immediately instead of
            // waiting for the first notification.
            this.UpdateStateVisibility();

            try
            {
                this.ViewModel.Start();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any exception from Start is written to the console and swallowed, leaving the
                // page in whatever state the two calls above produced.
                System.Console.WriteLine($"[ContactsPage] start error: {ex}");
            }
        }
        
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The notification may come from a non-UI thread; in that case the handler is posted
            // through TryEnqueue so that the XAML elements are only touched on the UI thread.
            if (this.DispatcherQueue.HasThreadAccess)
            {
                this.HandleVmChange(e.PropertyName);
            }
            else
            {
                this.DispatcherQueue.TryEnqueue(() => this.HandleVmChange(e.PropertyName));
            }
        }
        
        private void HandleVmChange(string? propertyName)
        {
            try
            {
                // A change to Sections needs both calls, because the empty state depends on the
                // section count. IsLoading only affects visibility, and any other property name is
                // ignored.
                if (propertyName == "Sections")
                {
                    this.RebuildGroupedSource();
                    this.UpdateStateVisibility();
                }
                else if (propertyName == "IsLoading")
                {
                    this.UpdateStateVisibility();
                }
                else if (propertyName == "PendingReceivedCount")
                {
                    this.UpdatePendingBadge();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactsPage] vm change error: {ex}");
            }
        }

        private void UpdatePendingBadge()
        {
            int count = this.ViewModel.PendingReceivedCount;
            if (count > 0)
            {
                // For example, a count of 5 shows "5" and a count of 150 shows "99+"; a count of
                // zero or less hides the badge.
                this.PendingBadgeText.Text = count > 99 ? "99+" : count.ToString();
                this.PendingBadge.Visibility = Visibility.Visible;
            }
            else
            {
                this.PendingBadge.Visibility = Visibility.Collapsed;
            }
        }
        
        private void RebuildGroupedSource()
        {
            try
            {
                IReadOnlyList<ContactSection> source;
                // With no search active, the ViewModel's own sections are shown unchanged.
                if (this._searchText.Length == 0)
                {
                    source = this.ViewModel.Sections;
                }
                else
                {
                    // Matching is a case-insensitive substring test: every friend from every
                    // section is flattened, and a query of "an" keeps a displayName such as
                    // "Daniel". The matches are then regrouped by
                    // ContactGrouping.GroupFriendsByLetter.
                    string q = this._searchText.ToLowerInvariant();
                    var filtered = this.ViewModel.Sections
                        .SelectMany(s => s.Friends)
                        .Where(f => f.displayName.ToLowerInvariant().Contains(q))
                        .ToList();
                    source = ContactGrouping.GroupFriendsByLetter(filtered);
                }
                // Assigning a new Source replaces the whole grouped list each time, rather than
                // updating it item by item.
                this.SectionsSource.Source = source;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactsPage] rebuild source error: {ex}");
            }
        }
        
        private void UpdateStateVisibility()
        {
            var sections = this.ViewModel.Sections;
            // Emptiness is judged on the unfiltered Sections. A search with no matches therefore
            // shows an empty list rather than the empty-state message.
            bool empty = sections.Count == 0;
            bool loading = this.ViewModel.IsLoading;
            bool searching = this._searchText.Length > 0;

            // While a search is active, the loading panel is suppressed so the filtered results
            // stay on screen during a refresh. ErrorState is collapsed in both branches.
            if (loading && !searching)
            {
                this.LoadingState.Visibility = Visibility.Visible;
                this.ContactList.Visibility  = Visibility.Collapsed;
                this.EmptyState.Visibility   = Visibility.Collapsed;
                this.ErrorState.Visibility   = Visibility.Collapsed;
            }
            else
            {
                this.LoadingState.Visibility = Visibility.Collapsed;
                this.ErrorState.Visibility   = Visibility.Collapsed;

                if (empty && !searching)
                {
                    this.EmptyState.Visibility   = Visibility.Visible;
                    this.ContactList.Visibility  = Visibility.Collapsed;
                }
                else
                {
                    this.EmptyState.Visibility   = Visibility.Collapsed;
                    this.ContactList.Visibility  = Visibility.Visible;
                }
            }
        }

        // ---- Search -----------------------------------------------------

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimming means text made only of whitespace counts as no search, and it also hides
            // the clear button.
            this._searchText = (this.SearchBox.Text ?? "").Trim();
            this.ClearSearchButton.Visibility = this._searchText.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
            this.RebuildGroupedSource();
            this.UpdateStateVisibility();
        }

        private void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            // The field, the button and the list are reset directly here, so clearing does not
            // depend on the TextChanged handler running.
            this.SearchBox.Text = "";
            this._searchText = "";
            this.ClearSearchButton.Visibility = Visibility.Collapsed;
            this.RebuildGroupedSource();
            this.UpdateStateVisibility();
        }
        
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Only a FriendRecord raises ContactSelected; if the selection is cleared to null,
                // no event is raised.
                if (this.ContactList.SelectedItem is FriendRecord friend)
                {
                    this.ContactSelected?.Invoke(this, friend);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactsPage] selection error: {ex}");
            }
        }
        
        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The page does not update itself after this call. Any new data or loading state
                // reaches it only through the ViewModel's property notifications.
                await this.ViewModel.RefreshCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ContactsPage] retry error: {ex}");
            }
        }
        
        /// <summary>
        /// Each button handler forwards to its event with EventArgs.Empty and does nothing if no
        /// one has subscribed.
        /// </summary>
        private void OnNewFriendsClick(object sender, RoutedEventArgs e) { this.NewFriendsRequested?.Invoke(this, EventArgs.Empty); }
        private void OnGroupsClick(object sender, RoutedEventArgs e) { this.GroupsRequested?.Invoke(this, EventArgs.Empty); }
        private void OnAddFriendClick(object sender, RoutedEventArgs e) { this.AddFriendRequested?.Invoke(this, EventArgs.Empty); }
    }
}
