/*
 * Declares sample services and a view pairing through attributes. The module generator turns these
 * into registrations inside the module that each Module argument names.
 */
using System.Globalization;
using Ixvidor.Avalonia;
using Ixvidor.Core;

namespace Example;

[Singleton(Module = typeof(CoreModule))]
public sealed class Clock
{
    public DateTime Started { get; } = DateTime.UtcNow;
}

public interface IGreeter
{
    string Greet(CultureInfo culture);
}

[Scoped<IGreeter>(Module = typeof(AppModule))]
public sealed class Greeter(Localizer localizer) : IGreeter
{
    /// <summary>
    /// If no registered resource holds the text, the key itself is returned.
    /// </summary>
    public string Greet(CultureInfo culture) => localizer.GetString(MessagesKeys.Welcome, culture) ?? MessagesKeys.Welcome;
}

public interface IReport
{
    string Title { get; }
}

[Transient<IReport>(Module = typeof(AppModule))]
public sealed class Report : IReport
{
    public string Title => "Daily report";
}

public sealed class MainViewModel;

[View<MainViewModel>(Module = typeof(AppModule), Name = "Main", Retention = NavigationRetention.Keep)]
public sealed class MainView;
