/*
 * The screen switcher the shell and the screen view models share (implemented by NavigationService),
 * and the hook a screen view model implements to load its data when it is shown.
 */
namespace ZalbeTix.WPF.Services;

/// <summary>Ekranlar arası geçiş: kabuk <see cref="CurrentViewModel"/>'i gösterir.</summary>
public interface INavigationService
{
    object? CurrentViewModel { get; }

    event Action? CurrentViewModelChanged;

    /// <summary>DI'dan yeni bir ekran ViewModel'i çözer ve ona geçer.</summary>
    void NavigateTo<TViewModel>() where TViewModel : class;

    /// <summary>Verilen ViewModel'e geçer.</summary>
    void NavigateTo(object viewModel);
}

/// <summary>Ekran gösterildiğinde verisini yükleyen ViewModel.</summary>
public interface INavigatedTo
{
    void OnNavigatedTo();
}
