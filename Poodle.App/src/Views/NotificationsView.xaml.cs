using System.Windows;
using System.Windows.Controls;
using Poodle.App.ViewModels;

namespace Poodle.App.Views;

/// <summary>
/// The inbox, as a page and as the main window's flyout. Marking all read is a plain method on
/// the view model, so the button calls it here.
/// </summary>
public partial class NotificationsView : UserControl {
    public NotificationsView() {
        InitializeComponent();
    }

    void OnMarkAllRead(object sender, RoutedEventArgs e) => (DataContext as NotificationsViewModel)?.MarkAllRead();
}
