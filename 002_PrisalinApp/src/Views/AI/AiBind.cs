using Microsoft.UI.Xaml;

namespace Prisalin.App.Views.AI;

/// <summary>Functions for x:Bind in the AI pages.</summary>
public static class AiBind
{
    public static Visibility Vis(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
