// Compile-only declarations for the parts that later issues write for real. Each type names the
// issue that replaces it; nothing here runs, and each issue deletes its entries as it lands.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Poodle.App.Controls;
using Poodle.App.Mvvm;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.Interop
{
    /// <summary>Pending: "The main window".</summary>
    public static class WindowEffects
    {
        public static bool FullScreen => throw new NotImplementedException();
        public static void RestoreTaskbar() => throw new NotImplementedException();
    }
}

namespace Poodle.App.Services
{
    /// <summary>Pending: "The main window".</summary>
    public sealed class WindowsToastService
    {
        public WindowsToastService(string dataDirectory) => throw new NotImplementedException();
        public event Action<string>? Activated { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public void InitializeIdentity() => throw new NotImplementedException();
        public void Initialize() => throw new NotImplementedException();
        public Task<bool> ShowAsync(string title, string message, string? imageUrl, string? linkUrl, string? notificationId) => throw new NotImplementedException();
        public static bool IsQuiet(string arguments) => throw new NotImplementedException();
        public static (string? Link, string? Notification) ParseArguments(string arguments) => throw new NotImplementedException();
    }

    /// <summary>Pending: "The main window".</summary>
    public static class ShellLauncher
    {
        public static void OpenUrl(string? url) => throw new NotImplementedException();
        public static void OpenFolder(string? folder) => throw new NotImplementedException();
        public static void OpenTerminal(string? folder) => throw new NotImplementedException();
        public static void RevealFile(string? file) => throw new NotImplementedException();
    }

    /// <summary>Pending: "The main window".</summary>
    public static class SingleInstance
    {
        public static void ReplaceOtherBuilds() => throw new NotImplementedException();
        public static bool SignalExisting() => throw new NotImplementedException();
        public static IDisposable Listen(Action show, Action exit) => throw new NotImplementedException();
    }

    /// <summary>Pending: "The main window".</summary>
    public static class StartupRegistration
    {
        public static void Sync(bool enabled) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains".</summary>
    public static class TerminalRouter
    {
        public static Action<string>? Handler { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void Open(string? folder) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains".</summary>
    public static class QrImage
    {
        public static ImageSource Create(string text, int scale) => throw new NotImplementedException();
    }
}

namespace Poodle.App.ViewModels
{
    /// <summary>Pending: "The main window".</summary>
    public sealed class ServiceCardViewModel : ObservableObject, IDisposable
    {
        public ServiceCardViewModel(IServiceController service, ServiceOrchestrator orchestrator, Action<ServiceFailure> showFailure,
            ISettingsStore settings, ToolInstaller toolInstaller, IElevator elevator, INotifier notifier) => throw new NotImplementedException();
        public ServiceKind Kind => throw new NotImplementedException();
        public string DisplayName => throw new NotImplementedException();
        public string StatusText => throw new NotImplementedException();
        public bool IsRunning => throw new NotImplementedException();
        public bool IsBusy => throw new NotImplementedException();
        public ICommand ToggleCommand => throw new NotImplementedException();
        public ICommand RestartCommand => throw new NotImplementedException();
        public ICommand OpenCommand => throw new NotImplementedException();
        public void RefreshLabels() => throw new NotImplementedException();
        public void Tick() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}

namespace Poodle.App.Views
{
    /// <summary>Pending: "The main window".</summary>
    public sealed class MainWindow : Window
    {
        public MainWindow() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains" (its .xaml).</summary>
    public partial class SitesView
    {
        private ContentControl TabHost => throw new NotImplementedException();
        private void InitializeComponent() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains" (its .xaml).</summary>
    public partial class VirtualHostsView
    {
        private void InitializeComponent() => throw new NotImplementedException();
    }
}
