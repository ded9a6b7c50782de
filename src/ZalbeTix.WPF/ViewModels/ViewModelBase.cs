using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>Tüm ekran ViewModel'lerinin tabanı.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
