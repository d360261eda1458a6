/*
 * Code-behind for a view that does nothing but load markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class ToolsView : UserControl {
    public ToolsView() {
        InitializeComponent();
    }
}
