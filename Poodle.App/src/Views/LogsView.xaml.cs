/*
 * Code-behind whose only work is loading this control's XAML markup when it is constructed.
 */
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class LogsView : UserControl {
    public LogsView() {
        InitializeComponent();
    }
}
