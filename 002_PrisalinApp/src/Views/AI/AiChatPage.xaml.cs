/*
 * Drives a chat page over AiChatViewModel. It listens to the view model's message collection and
 * property changes, moves each update onto the UI thread, and switches between the welcome panel
 * and the message list, and between the send and stop buttons. On first load it builds
 * quick-prompt buttons from the static QuickPrompts list, and clicking one fills InputText and
 * sends. Each list container is restyled per message as it is realized, using template elements
 * looked up by name. Sending happens from the send button, from Enter, or from a quick prompt,
 * always through SendCommand guarded by CanExecute, and unloading stops any running stream.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Prisalin.App.Views.AI;

public sealed partial class AiChatPage : Page
{
    /// <summary>
    /// The page creates and owns its view model, one per page instance, and subscribes to it in the
    /// constructor.
    /// </summary>
    public AiChatViewModel ViewModel { get; } = new();

    /// <summary>
    /// CornerRadius runs TopLeft, TopRight, BottomRight, BottomLeft, so the user's bubble gets a
    /// sharp top-right corner (5) and the other bubble a sharp top-left corner next to the avatar.
    /// </summary>
    private static readonly CornerRadius SelfCorner = new(18, 5, 18, 18);
    private static readonly CornerRadius OtherCorner = new(5, 18, 18, 18);

    /// <summary>
    /// OnLoaded is reached both from Loaded and from OnNavigatedTo, so this flag lets only
    /// whichever call comes first do the setup.
    /// </summary>
    private bool _startedOnce;

    public AiChatPage()
    {
        InitializeComponent();
        ViewModel.Messages.CollectionChanged += OnMessagesChanged;
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        MessageList.ContainerContentChanging += OnContainerContentChanging;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Later loads or navigations return here, so the view state after a revisit depends on the
        // event handlers rather than on a fresh sync.
        if (_startedOnce) return;
        _startedOnce = true;
        try
        {
            BuildQuickPrompts();
            SyncEmptyState();
            SyncStreamingState();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatPage] loaded error: {ex}");
        }
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Setup may therefore run before the Loaded event fires, and the Loaded call that follows
        // becomes a no-op.
        OnLoaded(this, new RoutedEventArgs());
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The CanExecute check means Execute runs only when the command allows it, for example
            // while a stream is active.
            if (ViewModel.StopStreamingCommand.CanExecute(null))
                ViewModel.StopStreamingCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatPage] unloaded error: {ex}");
        }
    }

    // ---------------- ViewModel 事件（PropertyChanged 可能在后台线程）----------------

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // On the UI thread the change is handled at once; otherwise it is queued, and the
        // TryEnqueue result is ignored, so an update that cannot be queued is dropped.
        if (DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
            return;
        }
        DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
    }

    private void HandleVmChange(string? propertyName)
    {
        try
        {
            // Only IsStreaming affects this page; every other property name is ignored.
            if (propertyName == nameof(AiChatViewModel.IsStreaming))
            {
                SyncStreamingState();
            }
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] vm change error: {ex}"); }
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            OnMessagesChangedUi();
            return;
        }
        DispatcherQueue.TryEnqueue(OnMessagesChangedUi);
    }

    private void OnMessagesChangedUi()
    {
        try
        {
            SyncEmptyState();
            // Runs on every kind of change, removals and clears included; ScrollToBottom does
            // nothing when the list is empty.
            ScrollToBottom();
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] messages changed error: {ex}"); }
    }

    private void SyncEmptyState()
    {
        // With Count 0 the welcome panel shows and the list collapses; once one message exists,
        // the two swap.
        bool empty = ViewModel.Messages.Count == 0;
        WelcomeHost.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        MessageList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SyncStreamingState()
    {
        bool streaming = ViewModel.IsStreaming;
        // When streaming is true, the typing indicator and the stop button show and the send
        // button hides, so exactly one of send or stop is visible.
        TypingHost.Visibility = streaming ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = streaming ? Visibility.Visible : Visibility.Collapsed;
        SendButton.Visibility = streaming ? Visibility.Collapsed : Visibility.Visible;
        if (streaming) ScrollToBottom();
    }

    // ---------------- 快捷提示 ----------------

    private void BuildQuickPrompts()
    {
        // Clearing first keeps a repeated call from adding the buttons twice.
        QuickPromptsHost.Children.Clear();
        foreach (var text in AiChatViewModel.QuickPrompts)
        {
            // The prompt text is stored in Tag so the shared click handler can read it back from
            // the sender.
            var btn = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(14, 8, 14, 8),
                CornerRadius = new CornerRadius(18),
                FontSize = 13,
                Tag = text
            };
            btn.Click += OnQuickPromptClick;
            QuickPromptsHost.Children.Add(btn);
        }
    }

    private void OnQuickPromptClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button btn && btn.Tag is string text)
            {
                // TrySend then runs SendCommand, which is expected to read InputText; if
                // CanExecute is false, the text stays in the input.
                ViewModel.InputText = text;
                TrySend();
            }
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] quick prompt error: {ex}"); }
    }

    // ---------------- 气泡样式（用 ContainerContentChanging 按消息在代码里区分样式）----------------

    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // 复用的容器会反复回调，这里兼容处理：限定类型 + 防御空值；不重挂任何事件，从根上避免泄漏与崩溃
        try
        {
            if (args.Item is not AiChatMessage msg) return;
            if (args.ItemContainer?.ContentTemplateRoot is not FrameworkElement root) return;
            var row = FindByName<Grid>(root, "BubbleRow");
            var avatar = FindByName<Border>(root, "AvatarBorder");
            var bubble = FindByName<Border>(root, "BubbleBorder");
            // If the template lacks any of the named elements, the container is left unstyled.
            if (row == null || avatar == null || bubble == null) return;

            // Both branches set the same properties because containers are reused: a container
            // last used for a user message must be fully reset before it shows an assistant
            // message.
            if (msg.IsUser)
            {
                avatar.Visibility = Visibility.Collapsed;
                // Column 0 is collapsed to width 0 for the user and set to Auto for others, so the
                // layout follows the avatar's visibility.
                row.ColumnDefinitions[0].Width = new GridLength(0);
                bubble.HorizontalAlignment = HorizontalAlignment.Right;
                // Indexing a missing resource key throws, and the catch below logs it.
                bubble.Background = (Brush)Application.Current.Resources["BubbleSelfBrush"];
                bubble.CornerRadius = SelfCorner;
                bubble.BorderThickness = new Thickness(0);
            }
            else
            {
                avatar.Visibility = Visibility.Visible;
                row.ColumnDefinitions[0].Width = GridLength.Auto;
                bubble.HorizontalAlignment = HorizontalAlignment.Left;
                bubble.Background = (Brush)Application.Current.Resources["BubbleOtherBrush"];
                bubble.CornerRadius = OtherCorner;
                bubble.BorderThickness = new Thickness(1);
            }
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] container changing error: {ex}"); }
    }

    // ---------------- 发送 / 停止 ----------------

    private void OnSendClick(object sender, RoutedEventArgs e) => TrySend();

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ViewModel.StopStreamingCommand.CanExecute(null))
                ViewModel.StopStreamingCommand.Execute(null);
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] stop error: {ex}"); }
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // The Shift key's state is read from the current thread's keyboard and tested against the
        // Down flag.
        bool shift = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                      & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        if (shift) return; // Shift+Enter 换行
        // Marking the event handled stops further routing of the Enter press.
        e.Handled = true;
        TrySend();
    }

    private void TrySend()
    {
        try
        {
            if (ViewModel.SendCommand.CanExecute(null))
                ViewModel.SendCommand.Execute(null);
        }
        catch (Exception ex) { Console.WriteLine($"[AiChatPage] send error: {ex}"); }
    }

    private void ScrollToBottom()
    {
        // The scroll is always queued, even on the UI thread, so it runs after the current handler
        // returns rather than inside it.
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                var last = ViewModel.Messages.LastOrDefault();
                if (last != null)
                    MessageList.ScrollIntoView(last, ScrollIntoViewAlignment.Leading);
            }
            catch (Exception ex) { Console.WriteLine($"[AiChatPage] scrollToBottom error: {ex}"); }
        });
    }

    // ---------------- 工具方法 ----------------

    // 模板内的元素不会生成字段，
    // 只能从模板内容根上用 FindName 取；取不到时退化为按名搜索可视树
    private static T? FindByName<T>(FrameworkElement root, string name) where T : FrameworkElement
    {
        // If FindName finds no element of type T, the search falls back to a full walk of the
        // visual tree.
        var viaFindName = root.FindName(name) as T;
        if (viaFindName != null) return viaFindName;
        return FindDescendant<T>(root, name);
    }

    /// <summary>
    /// A depth-first, pre-order search that returns the first match, or null when the subtree holds
    /// none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // An element must match both the type and the name; for example, a Border named
            // "BubbleRow" is skipped when T is Grid.
            if (child is T typed && typed.Name == name) return typed;
            var deeper = FindDescendant<T>(child, name);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
