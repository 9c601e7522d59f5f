/*
 * Drives a picker that either creates a group chat from chosen friends or invites them into an
 * existing group, depending on Mode. Start subscribes to friend changes and loads the friend list,
 * Toggle edits SelectedIds, and SubmitAsync sends the selection to ChatRepository. Friends and
 * SelectedIds are kept separate, so SelectedFriends rebuilds the chosen records on each read. In
 * create mode the group name is re-derived from the selection until OnNameEdited is called, and
 * Stop pairs with Start to drop the subscription.
 */
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

public partial class NewGroupViewModel : PrisalinViewModel
{
    public NewGroupMode Mode { get; }

    /// <summary>The page binds this directly.</summary>
    public System.Collections.ObjectModel.ObservableCollection<FriendRecord> Friends { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<long> SelectedIds { get; } = new();

    [ObservableProperty] private string _nameDraft = "";
    [ObservableProperty] private bool _isSubmitting;
    [ObservableProperty] private string? _errorMessage;

    private readonly FriendRepository _friends = FriendRepository.Shared;
    private readonly ChatRepository _chat = ChatRepository.Shared;
    private long? _selfId;

    /// <summary>While true, the name follows the selected members; cleared once the user edits it.</summary>
    private bool _nameAutoSuggested = true;

    /// <summary>
    /// Guards against subscribing twice when Start runs more than once before Stop.
    /// </summary>
    private bool _subscribed;

    public NewGroupViewModel(NewGroupMode mode)
    {
        Mode = mode;
        // Both properties are computed from SelectedIds, so each add or remove must raise their
        // change notifications for bindings to update.
        SelectedIds.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(SelectedFriends));
        };
    }

    public string Title => Mode.IsInvite ? "添加成员" : "发起群聊";
    public string SubmitLabel => Mode.IsInvite ? "完成" : "创建";
    public bool CanSubmit => SelectedIds.Count > 0 && !IsSubmitting;

    /// <summary>
    /// Generated hook for the observable property; CanSubmit also depends on IsSubmitting, so a
    /// submit in flight disables submitting.
    /// </summary>
    partial void OnIsSubmittingChanged(bool value) => OnPropertyChanged(nameof(CanSubmit));

    /// <summary>Binds DB change subscriptions and kicks off a sync.</summary>
    public async void Start()
    {
        _selfId = TokenStore.Shared.UserId();
        if (!_subscribed)
        {
            _friends.Changed += OnFriendsChanged;
            _subscribed = true;
        }

        // Loads the locally stored friends before awaiting SyncAsync, so the list appears without
        // waiting for the sync.
        await ReloadFriendsAsync();
        await _friends.SyncAsync();
    }

    public void Stop()
    {
        if (_subscribed)
        {
            _friends.Changed -= OnFriendsChanged;
            _subscribed = false;
        }
    }

    private async void OnFriendsChanged()
    {
        try { await ReloadFriendsAsync(); }
        catch (Exception e) { Console.WriteLine($"[NewGroupViewModel] reload on change error: {e}"); }
    }

    private async Task ReloadFriendsAsync()
    {
        // With no user id there is nothing to load, and the current list is left as is.
        if (_selfId is not { } uid) return;
        try
        {
            var rows = await _friends.LoadFriendsAsync(uid);
            // The collection is replaced inside the posted action, and SelectedFriends is
            // re-announced because its lookup depends on Friends.
            PrisalinDispatcher.Post(() =>
            {
                Friends.Clear();
                foreach (var f in rows) Friends.Add(f);
                OnPropertyChanged(nameof(SelectedFriends));
            });
        }
        catch (Exception e) { Console.WriteLine($"[NewGroupViewModel] reloadFriends error: {e}"); }
    }

    public bool IsSelected(long friendId) => SelectedIds.Contains(friendId);
    public bool IsExcluded(long friendId) => Mode.ExcludeIds.Contains(friendId);

    public void Toggle(long friendId)
    {
        if (IsExcluded(friendId)) return;
        int idx = SelectedIds.IndexOf(friendId);
        if (idx >= 0) SelectedIds.RemoveAt(idx);
        else
        {
            // Caps the selection at 50; a further add is ignored silently, while removing is
            // always allowed.
            if (SelectedIds.Count >= 50) return;
            SelectedIds.Add(friendId);
        }

        // Only in create mode, and only until the user types a name, does each toggle regenerate
        // the draft from the current selection.
        if (!Mode.IsInvite && _nameAutoSuggested)
        {
            NameDraft = AutoSuggestedName();
        }
    }

    public void OnNameEdited(string newValue)
    {
        NameDraft = newValue ?? "";
        _nameAutoSuggested = false;
    }

    public List<FriendRecord> SelectedFriends
    {
        get
        {
            // Selection order is kept; ids whose record is not in Friends yet are skipped, and if
            // Friends holds a friendId twice the later record wins.
            var map = new Dictionary<long, FriendRecord>();
            foreach (var f in Friends) map[f.friendId] = f;
            var selected = new List<FriendRecord>();
            foreach (var id in SelectedIds)
            {
                if (map.TryGetValue(id, out var f)) selected.Add(f);
            }
            return selected;
        }
    }

    public async Task<(bool ok, long? newGroupId)> SubmitAsync()
    {
        if (!CanSubmit)
        {
            ErrorMessage = "请先选择群成员";
            return (false, null);
        }
        // Setting this turns CanSubmit false, so a second call while this one is awaiting is
        // rejected by the check above.
        IsSubmitting = true;
        ErrorMessage = null;
        try
        {
            var ids = SelectedIds.ToList();
            if (!Mode.IsInvite)
            {
                string groupName = EffectiveCreateName();
                var g = await _chat.CreateGroupWithMembersAsync(groupName, ids);
                if (g is null)
                {
                    ErrorMessage = "创建群聊失败，请重试";
                    return (false, null);
                }
                return (true, g.id);
            }
            else
            {
                long groupId = Mode.GroupIdIfInvite ?? 0;
                bool ok = await _chat.InviteToGroupAsync(groupId, ids);
                if (!ok)
                {
                    ErrorMessage = "邀请入群失败，请重试";
                    return (false, null);
                }
                return (true, null);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[NewGroupViewModel] submit error: {e}");
            ErrorMessage = e.Message;
            return (false, null);
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    public void ConsumeError()
    {
        ErrorMessage = null;
    }

    private string EffectiveCreateName()
    {
        // A non-blank typed name wins; otherwise the suggestion from the selected members is used,
        // and with no resolvable member the fixed default name.
        string t = NameDraft.Trim();
        if (t.Length > 0) return t;
        string suggested = AutoSuggestedName().Trim();
        return suggested.Length == 0 ? "群聊" : suggested;
    }

    private string AutoSuggestedName()
    {
        // Example: selecting A, B, C, D gives A、B、C, since only the first three selected friends
        // in selection order are used.
        var names = SelectedFriends.Take(3).Select(f => f.displayName).ToList();
        if (names.Count == 0) return "";
        string joined = string.Join("、", names);
        return Truncate(joined, 32);
    }

    private static string Truncate(string s, int maxElements)
    {
        // Counts text elements rather than chars, so a surrogate pair or combining sequence is
        // never split. A 40-element string returns its first 32; a 10-element string ends the loop
        // with sb equal to s and returns s itself.
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        var sb = new StringBuilder();
        int count = 0;
        while (enumerator.MoveNext())
        {
            if (count >= maxElements) break;
            sb.Append((string)enumerator.Current);
            count++;
        }
        if (count > maxElements || sb.Length != s.Length)
            return sb.ToString();
        return s;
    }
}
