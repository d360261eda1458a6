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

namespace Poodle.App.Views
{
    /// <summary>Pending: "Public server" (its .xaml).</summary>
    public partial class PublicServerView
    {
        private void InitializeComponent() => throw new NotImplementedException();
    }
}
