using System.Windows;
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class DatabasesView : UserControl {
    public DatabasesView() {
        InitializeComponent();
    }

    void OnRootPasswordChanged(object sender, RoutedEventArgs e) {
        // A PasswordBox cannot be bound, so what is typed is handed to the model here; it is
        // stored only when the save button is pressed.
        if (DataContext is ViewModels.DatabasesViewModel vm) vm.RootPassword = ((PasswordBox)sender).Password;
    }
}
