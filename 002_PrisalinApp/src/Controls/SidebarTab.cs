namespace Prisalin.App.Controls;

/// <summary>
/// 侧边栏中的一级 Tab。
/// </summary>
public enum SidebarTab
{
    Chats,
    Contacts,
    AI,
    Plaza,
    Apps,
    Settings,
}
