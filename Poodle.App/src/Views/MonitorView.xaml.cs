using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class MonitorView : UserControl {
    /// <summary>
    /// The page has no code-behind; its cards, links and boost panel come from its markup and data
    /// context.
    /// </summary>
    public MonitorView() {
        InitializeComponent();
    }
}
