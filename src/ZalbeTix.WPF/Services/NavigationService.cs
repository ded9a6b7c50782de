using System;
using ZalbeTix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZalbeTix.WPF.Services;

/// <inheritdoc cref="INavigationService"/>
/// <remarks>
/// Ekran ViewModel'leri DI'dan çözülür: her <see cref="NavigateTo{TViewModel}"/>
/// yeni bir ViewModel çözer; bir önceki ViewModel IDisposable ise Dispose edilir.
/// </remarks>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;
    private object? _current;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    public object? CurrentViewModel => _current;

    public event Action? CurrentViewModelChanged;

    /// <inheritdoc/>
    public void NavigateTo<TViewModel>() where TViewModel : class
        => NavigateTo(_services.GetRequiredService<TViewModel>());

    /// <inheritdoc/>
    public void NavigateTo(object viewModel)
    {
        // Bir önceki ekranın ViewModel'i IDisposable ise temizle.
        if (_current is IDisposable d && !ReferenceEquals(_current, viewModel))
        {
            try { d.Dispose(); } catch { /* dispose hatası navigasyonu bozamaz */ }
        }

        _current = viewModel;
        CurrentViewModelChanged?.Invoke();

        // Ekran verisini yükle (arama/liste).
        if (viewModel is INavigatedTo loader)
        {
            try { loader.OnNavigatedTo(); }
            catch { /* veri yükleme hatası navigasyonu bozmasın */ }
        }
    }
}
