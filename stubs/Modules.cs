// Stand-in for the Ixvidor runtime's module types, written from the calls of the generated code.
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Core;

/// <summary>A module of an application.</summary>
public interface IIxvidorModule;

/// <summary>The callbacks that the generator writes into a partial module.</summary>
public interface IGeneratedModule
{
    void ConfigureGeneratedModule(ModuleBuilder builder);

    void ConfigureGeneratedServices(ModuleContext context);
}

/// <summary>The module and the services it registers into.</summary>
public sealed class ModuleContext(IIxvidorModule module, IServiceCollection services)
{
    public IIxvidorModule Module { get; } = module;
    public IServiceCollection Services { get; } = services;
}

/// <summary>Collects modules once each, every module after its dependencies.</summary>
public sealed class ModuleBuilder
{
    private readonly HashSet<Type> seen = [];
    private readonly List<IIxvidorModule> modules = [];

    public IReadOnlyList<IIxvidorModule> Modules => modules;

    public ModuleBuilder AddModule<TModule>() where TModule : IIxvidorModule, new()
    {
        if (seen.Add(typeof(TModule)))
        {
            var module = new TModule();
            (module as IGeneratedModule)?.ConfigureGeneratedModule(this);
            modules.Add(module);
        }

        return this;
    }

    /// <summary>Lets every added module register its services, dependencies first.</summary>
    public IServiceCollection ConfigureServices(IServiceCollection services)
    {
        foreach (var module in modules)
        {
            (module as IGeneratedModule)?.ConfigureGeneratedServices(new ModuleContext(module, services));
        }

        return services;
    }
}

/// <summary>Names the modules that a module needs.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DependsOnAttribute(params Type[] modules) : Attribute
{
    public Type[] Modules { get; } = modules;
}
