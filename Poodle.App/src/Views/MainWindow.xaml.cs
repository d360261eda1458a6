using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Poodle.App.Interop;
using Poodle.App.Services;
using Poodle.App.ViewModels;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.App.Views;

/// <summary>
/// The shell. Everything it shows is bound to <see cref="MainViewModel"/>; this file only does what
/// bindings cannot: the window's own life (tray, close, visibility), the palette's keys, dragging
/// cards, and warming the pages once the first screen is up.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ISettingsStore _settings;
    private readonly ToastNotifier _notifier;
    private Point _pressedAt;
    private ServiceCardViewModel? _pressed;
    private bool _warmed;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        _settings = App.Services.GetRequiredService<ISettingsStore>();
        _notifier = App.Services.GetRequiredService<ToastNotifier>();
        Motion.Enabled = _settings.Current.AnimationsEnabled;
        _settings.Changed += OnSettingsChanged;

        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) => ViewModel?.OnVisibilityChanged();
        StateChanged += OnStateChanged;
        Closing += OnClosing;
        KeyDown += OnWindowKey;
        SourceInitialized += (_, _) => WindowEffects.SetMica(this, _settings.Current.UseMica);
        // A page swap is a whole new screen; it eases in rather than cutting.
        Binding.AddTargetUpdatedHandler(PageHost, (_, _) => Motion.FadeIn(PageHost));
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void OnSettingsChanged(object? sender, PoodleSettings settings)
    {
        Motion.Enabled = settings.AnimationsEnabled;
        Dispatcher.BeginInvoke(() => WindowEffects.SetMica(this, settings.UseMica));
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel old)
        {
            old.PropertyChanged -= OnViewModelChanged;
            old.Palette.PropertyChanged -= OnPaletteChanged;
        }
        if (e.NewValue is MainViewModel current)
        {
            current.PropertyChanged += OnViewModelChanged;
            current.Palette.PropertyChanged += OnPaletteChanged;
        }
    }

    /// <summary>
    /// The view model's first navigation comes at the end of its start-up, once the settings are
    /// loaded and the tray icon exists. A minimized start goes to the tray now that it can, and the
    /// pages are built while the user is still looking at the dashboard.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.IsDashboard) || _warmed) return;
        _warmed = true;
        TrayIfMinimized();
        SettingsViewModel.WarmInstalledFonts();
        Dispatcher.InvokeAsync(WarmPages, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Loads each page's view once and throws it away: the XAML is parsed and its types are
    /// loaded, so the first visit to a page does not pay for that. One page per idle slice keeps
    /// the dashboard responsive meanwhile.
    /// </summary>
    private async void WarmPages()
    {
        try
        {
            if (ViewModel is not { } viewModel) return;
            foreach (var page in viewModel.PagesToWarm())
            {
                if (TryFindResource(new DataTemplateKey(page.GetType())) is DataTemplate template) template.LoadContent();
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Pages could not be warmed: " + ex.Message);
        }
    }

    private void OnPaletteChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CommandPaletteViewModel.IsOpen) && ViewModel?.Palette.IsOpen == true)
            Dispatcher.InvokeAsync(() => PaletteQuery.Focus(), DispatcherPriority.Input);
        else if (e.PropertyName == nameof(CommandPaletteViewModel.Selected) && ViewModel?.Palette.Selected is { } item)
            PaletteResults.ScrollIntoView(item);
    }

    private void OnPaletteKey(object sender, KeyEventArgs e)
    {
        if (ViewModel?.Palette is not { } palette) return;
        switch (e.Key)
        {
            case Key.Down: palette.Move(1); break;
            case Key.Up: palette.Move(-1); break;
            case Key.Enter: palette.RunCommand.Execute(null); break;
            case Key.Escape: palette.CloseCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnPaletteClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is PaletteItem item)
            ViewModel?.Palette.RunCommand.Execute(item);
    }

    private void OnPaletteBackdrop(object sender, MouseButtonEventArgs e) => ViewModel?.Palette.CloseCommand.Execute(null);

    /// <summary>
    /// F11 for full screen; Esc closes the notifications flyout. It listens after the page, so the
    /// terminal, which sends these keys to its shell, keeps them.
    /// </summary>
    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            WindowEffects.ToggleFullScreen(this);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && ViewModel is { IsNotificationsOpen: true } viewModel)
        {
            viewModel.CloseNotificationsCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnBrowseBack(object sender, ExecutedRoutedEventArgs e) => ViewModel?.BackCommand.Execute(null);

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both lists, the rail and the bottom bar, follow CurrentPageKind too; only a pick that differs from it is a navigation.
        if (((ListBox)sender).SelectedValue is ViewModels.Page page && ViewModel is { } viewModel && page != viewModel.CurrentPageKind)
            viewModel.NavigateCommand.Execute(page);
    }

    private void OnCardPress(object sender, MouseButtonEventArgs e)
    {
        _pressedAt = e.GetPosition(this);
        _pressed = (sender as FrameworkElement)?.DataContext as ServiceCardViewModel;
    }

    private void OnCardMove(object sender, MouseEventArgs e)
    {
        if (_pressed is null) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _pressed = null;
            return;
        }

        var moved = e.GetPosition(this) - _pressedAt;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var card = _pressed;
        _pressed = null;
        // The cards move live while dragging; the order is written once, when the drag ends.
        DragDrop.DoDragDrop((DependencyObject)sender, card, DragDropEffects.Move);
        ViewModel?.SaveCardOrder();
    }

    private void OnCardDragEnter(object sender, DragEventArgs e)
    {
        if (ViewModel is not { } viewModel
            || e.Data.GetData(typeof(ServiceCardViewModel)) is not ServiceCardViewModel dragged
            || (sender as FrameworkElement)?.DataContext is not ServiceCardViewModel target) return;
        viewModel.MoveCard(viewModel.Cards.IndexOf(dragged), viewModel.Cards.IndexOf(target));
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>The window may only disappear into the tray when there is a tray icon to bring it back.</summary>
    private bool CanHideToTray => _notifier.Tray is { IsAdded: true };

    private void HideToTray()
    {
        // A hidden taskbar would hide the tray icon too.
        if (WindowEffects.FullScreen) WindowEffects.ToggleFullScreen(this);
        Hide();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        TrayIfMinimized();
        ViewModel?.OnVisibilityChanged();
    }

    private void TrayIfMinimized()
    {
        if (WindowState == WindowState.Minimized && _settings.Current.MinimizeToTray && CanHideToTray) HideToTray();
    }

    /// <summary>
    /// Closing either hides to the tray, with the services left running, or ends Poodle the same
    /// way the tray's Exit does: the servers are stopped first, then the application shuts down.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        if (_settings.Current.CloseToTray && CanHideToTray)
        {
            HideToTray();
            return;
        }

        _exiting = true;
        Hide();
        try
        {
            if (ViewModel is { } viewModel) await viewModel.ShutdownAsync();
        }
        finally
        {
            Application.Current?.Shutdown();
        }
    }
}
