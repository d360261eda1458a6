namespace Poodle.App.ViewModels;

/// <summary>
/// Contrato opt-in para View Models que precisam saber quando ficam ativos /
/// inativos no shell — gating de polling/timers/conexões pesadas.
///
/// O shell (<see cref="MainViewModel"/>) chama <see cref="OnShown"/> quando o
/// ViewModel passa a ser o conteúdo do ContentControl (via SetCurrent) e
/// <see cref="OnHidden"/> quando é substituído.
///
/// Implemente apenas quando realmente houver trabalho cíclico a pausar
/// (DispatcherTimer, loop de polling, conexão por-página). ViewModels estáticos
/// não precisam. SubscribeToEvents do <see cref="MainViewModel"/> continua sempre
/// ativo — gating se aplica só a polling/rede, não a notificação de estado.
/// </summary>
public interface IPageActivation
{
    /// <summary>Página entrou na árvore visível do shell. Inicia timers / conexões pesadas.</summary>
    void OnShown();

    /// <summary>Página saiu da árvore visível. Para timers, dispose conexões / handles pesados.</summary>
    void OnHidden();
}
