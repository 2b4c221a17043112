/*
 * Checks the generated code for partial module classes: the IGeneratedModule callbacks, service
 * registrations for each lifetime, view pairings with name and retention, deduplication of
 * DependsOn, and how declarations are assigned to a module. A theory lists declarations that must
 * each produce a given diagnostic id.
 */
using Xunit;

namespace Ixvidor.Generators.Tests;

public sealed class ModuleGeneratorTests
{
    private const string Usings = "using Ixvidor.Core; using Ixvidor.Avalonia; namespace App;\n";

    /// <summary>
    /// Every successful run must also compile without errors once the generated trees are added.
    /// </summary>
    private static GeneratorRun Run(string source)
    {
        var run = new GeneratorRun(Usings + source);
        Assert.Empty(run.Errors);
        return run;
    }

    [Fact]
    public void PartialModuleGetsTheGeneratedCallbacks()
    {
        // An empty DependsOn still yields the interface and both callbacks.
        var run = Run("[DependsOn] public partial class Shell : IIxvidorModule;");

        Assert.Contains("partial class @Shell : global::Ixvidor.Core.IGeneratedModule", run.Generated);
        Assert.Contains("ConfigureGeneratedModule(global::Ixvidor.Core.ModuleBuilder builder)", run.Generated);
        Assert.Contains("ConfigureGeneratedServices(global::Ixvidor.Core.ModuleContext context)", run.Generated);
    }

    [Fact]
    public void ServicesRegisterAsThemselvesOrAsTheirServiceType()
    {
        var run = Run("""
            public partial class Shell : IIxvidorModule;
            public interface IGreeter;
            public interface IReport;
            [Singleton] public class Clock;
            [Scoped<IGreeter>] public class Greeter : IGreeter;
            [Transient<IReport>, Transient] public class Report : IReport;
            """);

        // The registrations use TryAdd forms, so a service type already present in the collection
        // keeps its earlier registration.
        Assert.Contains("TryAddSingleton<global::App.Clock>(context.Services);", run.Generated);
        Assert.Contains("TryAddScoped<global::App.IGreeter, global::App.Greeter>(context.Services);", run.Generated);
        Assert.Contains("TryAddTransient<global::App.IReport, global::App.Report>(context.Services);", run.Generated);
        // Report carries both the generic and the plain Transient attribute and gets two
        // registrations, because the service types differ.
        Assert.Contains("TryAddTransient<global::App.Report>(context.Services);", run.Generated);
    }

    [Fact]
    public void ViewsPassTheirNameAndRetention()
    {
        var run = Run("""
            public partial class Shell : IIxvidorModule;
            public class MainViewModel;
            public class ListViewModel;
            [View<MainViewModel>(Name = "Main\"1", Retention = NavigationRetention.Keep)] public class MainView;
            [View<ListViewModel>] public class ListView;
            """);

        // The name is emitted as an escaped string literal, so Main"1 keeps its quote, and
        // retention is written as the fully qualified enum member.
        Assert.Contains("AddView<global::App.MainView, global::App.MainViewModel>(context.Services, name: \"Main\\\"1\", retention: global::Ixvidor.Avalonia.NavigationRetention.Keep);", run.Generated);
        // Without Name or Retention neither argument is passed, so the AddView defaults apply.
        Assert.Contains("AddView<global::App.ListView, global::App.ListViewModel>(context.Services);", run.Generated);
    }

    [Fact]
    public void DependsOnAddsEachModuleOnce()
    {
        var run = Run("""
            public partial class Core : IIxvidorModule;
            [DependsOn(typeof(Core), typeof(Core))] public partial class Shell : IIxvidorModule;
            """);

        // Splitting on the call and skipping the first piece counts its occurrences. Exactly one
        // means the repeated typeof(Core) was collapsed.
        Assert.Single(run.Generated.Split("builder.AddModule<global::App.Core>();").Skip(1));
    }

    [Fact]
    public void DeclarationsBelongToTheOnlyModuleOrTheNamedOne()
    {
        // With only one module, an attribute without Module is assigned to it.
        var single = Run("public partial class Shell : IIxvidorModule; [Singleton] public class Clock;");
        var named = Run("""
            public partial class Core : IIxvidorModule;
            public partial class Shell : IIxvidorModule;
            [Singleton(Module = typeof(Shell))] public class Clock;
            """);

        Assert.Contains("TryAddSingleton<global::App.Clock>", single.Generated);
        // The slice starts at Shell's declaration; together with the single-occurrence check, this
        // places the one registration after Shell's declaration.
        var shell = named.Generated[named.Generated.IndexOf("partial class @Shell", StringComparison.Ordinal)..];
        Assert.Contains("TryAddSingleton<global::App.Clock>", shell);
        Assert.Single(named.Generated.Split("TryAddSingleton<global::App.Clock>").Skip(1));
    }

    /// <summary>
    /// Expected cases by id. ZEEKGEN001: a module that is not partial, or one nested in a class.
    /// ZEEKGEN002: two modules with no Module named, or Module naming a non-module type.
    /// ZEEKGEN003: DependsOn naming a non-module or null. ZEEKGEN004: an abstract class, a class
    /// that does not implement its service type, or a file-local class. ZEEKGEN005: an abstract
    /// view, a file-local view model, or an unnamed retention value. ZEEKGEN006: one service type
    /// used twice, or a view name used twice. ZEEKGEN007: a module that implements IGeneratedModule
    /// itself.
    /// </summary>
    [Theory]
    [InlineData("ZEEKGEN001", "public class Shell : IIxvidorModule; [Singleton] public class Clock;")]
    [InlineData("ZEEKGEN001", "public static class Outer { public partial class Shell : IIxvidorModule; } [Singleton] public class Clock;")]
    [InlineData("ZEEKGEN002", "public partial class Core : IIxvidorModule; public partial class Shell : IIxvidorModule; [Singleton] public class Clock;")]
    [InlineData("ZEEKGEN002", "public partial class Shell : IIxvidorModule; [Singleton(Module = typeof(string))] public class Clock;")]
    [InlineData("ZEEKGEN003", "public partial class Shell : IIxvidorModule; [DependsOn(typeof(string))] public partial class Other : IIxvidorModule;")]
    [InlineData("ZEEKGEN003", "public partial class Shell : IIxvidorModule; [DependsOn(null)] public partial class Other : IIxvidorModule;")]
    [InlineData("ZEEKGEN004", "public partial class Shell : IIxvidorModule; [Singleton] public abstract class Clock;")]
    [InlineData("ZEEKGEN004", "public partial class Shell : IIxvidorModule; public interface IClock; [Singleton<IClock>] public class Clock;")]
    [InlineData("ZEEKGEN004", "public partial class Shell : IIxvidorModule; [Singleton<object>] file class Clock;")]
    [InlineData("ZEEKGEN005", "public partial class Shell : IIxvidorModule; public class Vm; [View<Vm>] public abstract class View;")]
    [InlineData("ZEEKGEN005", "public partial class Shell : IIxvidorModule; file class Vm; [View<Vm>] public class View;")]
    [InlineData("ZEEKGEN005", "public partial class Shell : IIxvidorModule; public class Vm; [View<Vm>(Retention = (NavigationRetention)7)] public class View;")]
    [InlineData("ZEEKGEN006", "public partial class Shell : IIxvidorModule; public interface IClock; [Singleton<IClock>] public class A : IClock; [Scoped<IClock>] public class B : IClock;")]
    [InlineData("ZEEKGEN006", "public partial class Shell : IIxvidorModule; public class Vm; [View<Vm>(Name = \"Main\")] public class A; [View<Vm>(Name = \"Main\")] public class B;")]
    [InlineData("ZEEKGEN007", "public partial class Shell : IIxvidorModule, IGeneratedModule { public void ConfigureGeneratedModule(ModuleBuilder builder) { } public void ConfigureGeneratedServices(ModuleContext context) { } } [Singleton] public class Clock;")]
    public void InvalidDeclarationsAreReported(string id, string source)
    {
        // Built directly rather than through Run, because these sources may leave compile errors;
        // only the diagnostic id is checked.
        var run = new GeneratorRun(Usings + source);

        Assert.Contains(id, run.Diagnostics);
    }
}
