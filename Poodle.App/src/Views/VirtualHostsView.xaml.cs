/*
 * Turns a drag onto the view into a folder path, either the dropped folder or the dropped file's
 * folder, and passes it to the view model's Adopt. A browse button forwards to BrowseForEdit.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Poodle.App.Views;

public partial class VirtualHostsView : UserControl {
    public VirtualHostsView() {
        InitializeComponent();
    }

    void OnDragOver(object sender, DragEventArgs e) {
        // The drop is offered as a link only when a real folder can be found, so other drags show
        // no drop allowed.
        e.Effects = FolderFrom(e) is null ? DragDropEffects.None : DragDropEffects.Link;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e) {
        var folder = FolderFrom(e);
        // Without a folder the event is left unhandled.
        if (folder is null) return;
        (DataContext as ViewModels.VirtualHostsViewModel)?.Adopt(folder);
        e.Handled = true;
    }

    static string FolderFrom(DragEventArgs e) {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return null;

        // Only the first of several dropped paths is used; a path that no longer exists yields
        // null.
        var path = paths[0];
        if (Directory.Exists(path)) return path;
        // Dropping a file counts as dropping its folder — it's the folder that gets told
        // about, not the file.
        return File.Exists(path) ? Path.GetDirectoryName(path) : null;
    }

    void OnBrowseForEdit(object sender, RoutedEventArgs e) {
        if (DataContext is ViewModels.VirtualHostsViewModel vm) vm.BrowseForEdit();
    }
}
