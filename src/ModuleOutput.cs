/*
 * Holds the plan that the generator builds for one partial module: the module type, the modules it
 * depends on, the checked service and view registrations, and optional localization code.
 * ServiceOutput and ViewOutput each record one registration and do not change after they are
 * built.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Ixvidor.Generators;

/// <summary>一个模块生成回调的计划</summary>
internal sealed class ModuleOutput(INamedTypeSymbol type)
{
    public INamedTypeSymbol Type { get; } = type;
    public List<INamedTypeSymbol> Dependencies { get; } = [];
    /// <summary>
    /// Kept in declaration order; RegistrationDeclarations appends an entry only after its
    /// duplicate check passes.
    /// </summary>
    public List<ServiceOutput> Services { get; } = [];
    public List<ViewOutput> Views { get; } = [];

    /// <summary>LocalizationGeneration 写入的注册代码</summary>
    public string? Localization { get; set; }
}

/// <summary>一个服务注册</summary>
internal sealed class ServiceOutput(string lifetime, ITypeSymbol service, INamedTypeSymbol implementation)
{
    public string Lifetime { get; } = lifetime;
    public ITypeSymbol Service { get; } = service;
    public INamedTypeSymbol Implementation { get; } = implementation;
}

/// <summary>一个视图与视图模型的配对</summary>
internal sealed class ViewOutput(INamedTypeSymbol view, ITypeSymbol viewModel, string? name, string? retention)
{
    public INamedTypeSymbol View { get; } = view;
    public ITypeSymbol ViewModel { get; } = viewModel;
    public string? Name { get; } = name;

    /// <summary>NavigationRetention 成员名</summary>
    public string? Retention { get; } = retention;
}
