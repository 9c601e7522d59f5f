/*
 * Shows the AI hub root page in an inner frame once, handing it a callback that raises
 * OpenAssistantChat with the given id.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Prisalin.App.Views.AI;

public sealed record AiHubContext(Action<long> OpenAssistantChat);

public sealed partial class AiHubPage : Page
{
    public event Action<long>? OpenAssistantChat;

    public AiHubPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (NavFrame.Content is not null) return; // 已初始化
        // The lambda reads the event when it is called, so handlers subscribed after navigation
        // still receive the id.
        NavFrame.Navigate(typeof(AiHubRootPage), new AiHubContext(id => OpenAssistantChat?.Invoke(id)));
    }
}
