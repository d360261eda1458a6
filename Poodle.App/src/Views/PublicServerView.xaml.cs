/*
 * Code-behind with no logic beyond loading the markup-defined content.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class PublicServerView : UserControl {
    public PublicServerView() {
        InitializeComponent();
    }
}
