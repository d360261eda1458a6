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

namespace Poodle.App.Services
{
    /// <summary>Pending: "Services start and stop".</summary>
    public sealed class PortChangeNotifier
    {
        public void Start() => throw new NotImplementedException();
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
    /// <summary>Pending: "Databases, Projects and Frameworks pages".</summary>
    public sealed class ProjectsViewModel : ObservableObject
    {
        public ProjectsViewModel() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Databases, Projects and Frameworks pages".</summary>
    public sealed class FrameworksViewModel : ObservableObject
    {
        public FrameworksViewModel() => throw new NotImplementedException();
    }
}

namespace Poodle.App.Views
{
    /// <summary>Pending: "Databases, Projects and Frameworks pages" (its .xaml).</summary>
    public partial class ProjectsView
    {
        private void InitializeComponent() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Public server" (its .xaml).</summary>
    public partial class PublicServerView
    {
        private void InitializeComponent() => throw new NotImplementedException();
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
