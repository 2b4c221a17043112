/*
 * Builds the application from AppModule and prints what the generated module code produced: the
 * module order, the service descriptors declared in this namespace and the view pairings. It then
 * resolves the scoped greeter and looks four keys up in both the invariant and the German culture.
 */
using System.Globalization;
using Example;
using Ixvidor.Avalonia;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;

var builder = new ModuleBuilder().AddModule<AppModule>();
// AddModule runs the generated ConfigureGeneratedModule before adding the module itself, so
// CoreModule is listed ahead of AppModule.
Console.WriteLine("Modules: " + string.Join(" -> ", builder.Modules.Select(module => module.GetType().Name)));

var services = builder.ConfigureServices(new ServiceCollection());
foreach (var service in services.Where(service => service.ServiceType.Namespace == nameof(Example)))
{
    Console.WriteLine($"Service: {service.Lifetime} {service.ServiceType.Name} -> {service.ImplementationType?.Name}");
}

using var provider = services.BuildServiceProvider();
foreach (var view in provider.GetServices<ViewRegistration>())
{
    Console.WriteLine($"View: {view.View.Name} <-> {view.ViewModel.Name}, name {view.Name}, retention {view.Retention}");
}

var german = CultureInfo.GetCultureInfo("de");
// IGreeter is registered as scoped, so it is resolved from a scope rather than from the root
// provider.
using var scope = provider.CreateScope();
Console.WriteLine("Resolved IGreeter: " + scope.ServiceProvider.GetRequiredService<IGreeter>().Greet(german));

var localizer = provider.GetRequiredService<Localizer>();
foreach (var key in new[] { StringsKeys.Title, MessagesKeys.Welcome, MessagesKeys.Farewell, LabelsKeys.Save })
{
    Console.WriteLine($"Text {key}: {localizer.GetString(key, CultureInfo.InvariantCulture)} | de: {localizer.GetString(key, german)}");
}
