using System.Threading.Tasks;

namespace Poodle.App.ViewModels;

/// <summary>
/// Contrato opt-in para páginas com carga cara deferida. O shell ativa via shimmer e chama
/// EnsureLoadedAsync exatamente uma vez por sessão. Idempotente por design —
/// reentry enquanto IsLoading=true é no-op silencioso.
/// </summary>
public interface ILazyPage
{
    /// <summary>
    /// Callers may await this on every activation; implementations must treat repeat calls as
    /// no-ops once loaded or while loading.
    /// </summary>
    Task EnsureLoadedAsync();
}
