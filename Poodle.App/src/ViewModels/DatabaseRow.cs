/*
 * Wraps a DatabaseInfo for list display, passing its values through and adding ConfirmingDelete,
 * an observable flag for a pending delete confirmation.
 */
using Poodle.App.Mvvm;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

public sealed class DatabaseRow : ObservableObject
{
    private bool _confirmingDelete;
    public DatabaseRow(DatabaseInfo info) { Info = info; }
    public DatabaseInfo Info { get; }
    public string Name => Info.Name;
    public string SizeText => Info.SizeText;
    public int Tables => Info.Tables;
    public bool IsSystem => Info.IsSystem;
    public bool CanChange => !Info.IsSystem;
    public bool ConfirmingDelete { get => _confirmingDelete; set => Set(ref _confirmingDelete, value); }
}
