using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Poodle.App.Views;

public partial class SitesView : UserControl {
    public SitesView() {
        // Only bindings that notify on target update raise this handler, so a tab binding without
        // that flag gets no fade.
        InitializeComponent();
        // Tabs swap a whole page, which is more than a cut reads as.
        Binding.AddTargetUpdatedHandler(TabHost, (_, _) => Services.Motion.FadeIn(TabHost));
    }
}
