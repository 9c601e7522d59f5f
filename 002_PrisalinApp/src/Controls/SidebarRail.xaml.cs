/*
 * Vertical navigation rail with the user's avatar and one toggle button per tab. Select is the
 * only path that changes SelectedTab: it updates the checked state of every button and then raises
 * TabSelected. Button clicks go through Select too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Prisalin.App.Platform;

namespace Prisalin.App.Controls;

/// <summary>主壳左侧竖栏：顶部当前用户头像，下面每个 <see cref="SidebarTab"/> 一个按钮。</summary>
public sealed partial class SidebarRail : UserControl
{
    /// <summary>
    /// Filled in the constructor. OnTabClick finds the clicked button here by value, so a button
    /// missing from this map would make First throw.
    /// </summary>
    private readonly Dictionary<SidebarTab, ToggleButton> _buttons;

    /// <summary>每次 <see cref="Select"/>（含点按钮）都同步触发，即使该 Tab 已选中。</summary>
    public event EventHandler<SidebarTab>? TabSelected;

    public event EventHandler? AvatarTapped;

    public SidebarTab SelectedTab { get; private set; } = SidebarTab.Chats;

    public SidebarRail()
    {
        InitializeComponent();
        // Must come after InitializeComponent, which creates the button fields used here.
        _buttons = new()
        {
            [SidebarTab.Chats] = ChatsButton,
            [SidebarTab.Contacts] = ContactsButton,
            [SidebarTab.AI] = AiButton,
            [SidebarTab.Plaza] = PlazaButton,
            [SidebarTab.Apps] = AppsButton,
            [SidebarTab.Settings] = SettingsButton,
        };
        ToolTipService.SetToolTip(ChatsButton, Loc.T("chat.title"));
        ToolTipService.SetToolTip(ContactsButton, Loc.T("contacts.title"));
        ToolTipService.SetToolTip(AiButton, Loc.T("sidebar.ai"));
        ToolTipService.SetToolTip(PlazaButton, Loc.T("plaza.nav"));
        ToolTipService.SetToolTip(AppsButton, Loc.T("apps.nav"));
        ToolTipService.SetToolTip(SettingsButton, Loc.T("sidebar.settings"));
        ToolTipService.SetToolTip(AvatarButton, Loc.T("win.shell.me"));
        // Sets the initial checked state to match the default Chats selection.
        UpdateChecked();
    }

    public void Select(SidebarTab tab)
    {
        SelectedTab = tab;
        UpdateChecked();
        // Raised after the buttons are updated, so handlers already see the new SelectedTab.
        TabSelected?.Invoke(this, tab);
    }

    public void SetAvatar(string? name, string? url)
    {
        Avatar.Name = name;
        Avatar.Url = url;
    }

    private void UpdateChecked()
    {
        // Only the button for SelectedTab stays checked; every other button is cleared.
        foreach (var (tab, button) in _buttons) button.IsChecked = tab == SelectedTab;
    }

    /// <summary>ToggleButton 点击会先自行翻转 IsChecked，Select 再按 SelectedTab 统一改回。</summary>
    private void OnTabClick(object sender, RoutedEventArgs e)
        => Select(_buttons.First(p => p.Value == sender).Key);

    /// <summary>
    /// Only raises AvatarTapped; the selected tab does not change.
    /// </summary>
    private void OnAvatarClick(object sender, RoutedEventArgs e) => AvatarTapped?.Invoke(this, EventArgs.Empty);
}
