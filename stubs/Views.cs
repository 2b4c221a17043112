// Stand-in for the Ixvidor runtime's view registration, written from the calls of the generated code.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixvidor.Avalonia;

/// <summary>Whether a view is kept when navigation leaves it.</summary>
public enum NavigationRetention
{
    Discard,
    Keep
}

/// <summary>Pairs the view class with its view model.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ViewAttribute<TViewModel> : Attribute
{
    public Type? Module { get; set; }
    public string? Name { get; set; }
    public NavigationRetention Retention { get; set; }
}

/// <summary>A registered pairing of a view and its view model.</summary>
public sealed record ViewRegistration(Type View, Type ViewModel, string? Name, NavigationRetention Retention);

public static class ViewExtensions
{
    /// <summary>Registers the view, its view model and their pairing.</summary>
    public static IServiceCollection AddView<TView, TViewModel>(this IServiceCollection services, string? name = null, NavigationRetention retention = default)
        where TView : class
        where TViewModel : class
    {
        services.TryAddTransient<TView>();
        services.TryAddTransient<TViewModel>();
        return services.AddSingleton(new ViewRegistration(typeof(TView), typeof(TViewModel), name, retention));
    }
}
