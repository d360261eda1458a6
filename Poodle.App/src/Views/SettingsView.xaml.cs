using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Poodle.App.Views;

/// <summary>
/// Settings change their content wholesale — every section has different cards and buttons.
/// Nothing dissolves between them, so the scroll area eases in when the section changes.
/// </summary>
public partial class SettingsView : UserControl {
    public SettingsView() {
        InitializeComponent();
        // Moving the handler from the old model to the new one keeps a replaced model from still
        // driving this view.
        DataContextChanged += (_, e) => {
            if (e.OldValue is INotifyPropertyChanged oldValue)
                oldValue.PropertyChanged -= OnViewModelChanged;
            if (e.NewValue is INotifyPropertyChanged newValue)
                newValue.PropertyChanged += OnViewModelChanged;
        };
    }

    void OnViewModelChanged(object sender, PropertyChangedEventArgs e) {
        // Only a section switch resets and fades the scroll area; other settings changes leave it
        // where it is.
        if (e.PropertyName != nameof(ViewModels.SettingsViewModel.Section)) return;
        // Each section keeps its own scroll area, so what stays behind is the previous one's
        // position — land every section at its own top before it appears.
        SectionScroll.ScrollToTop();
        Services.Motion.FadeIn(SectionScroll);
    }
}
