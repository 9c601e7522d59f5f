using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// Base for Prisalin view models. Overrides the notification hooks so property
/// changes always run on the UI thread via <see cref="PrisalinDispatcher" />;
/// notifications raised off the UI thread are posted to it.
/// </summary>
public abstract class PrisalinViewModel : ObservableObject {
    /// <summary>
    /// On the UI thread the event is raised at once; otherwise it is posted, so handlers run later
    /// than the assignment.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e) {
        if (PrisalinDispatcher.IsOnUi) {
            base.OnPropertyChanged(e);
            return;
        }
        PrisalinDispatcher.Post(() => base.OnPropertyChanged(e));
    }

    protected override void OnPropertyChanging(PropertyChangingEventArgs e) {
        if (PrisalinDispatcher.IsOnUi) {
            base.OnPropertyChanging(e);
            return;
        }
        PrisalinDispatcher.Post(() => base.OnPropertyChanging(e));
    }
}
