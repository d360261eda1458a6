/*
 * Code-behind whose only work is loading this control's XAML markup when it is constructed.
 */
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class InfoView : UserControl {
    public InfoView() {
        InitializeComponent();
    }
}
