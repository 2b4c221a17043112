using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Ixvidor.Generators;

[Generator]
public sealed class ModuleGenerator : IIncrementalGenerator
{
    internal static readonly DiagnosticDescriptor InvalidModule = Rule("ZEEKGEN001", "Invalid generated module");
    internal static readonly DiagnosticDescriptor InvalidOwner = Rule("ZEEKGEN002", "Module ownership is not resolved");
    internal static readonly DiagnosticDescriptor InvalidDependency = Rule("ZEEKGEN003", "Invalid module dependency");
    internal static readonly DiagnosticDescriptor InvalidService = Rule("ZEEKGEN004", "Invalid service declaration");
    internal static readonly DiagnosticDescriptor InvalidView = Rule("ZEEKGEN005", "Invalid view declaration");
    internal static readonly DiagnosticDescriptor Conflict = Rule("ZEEKGEN006", "Conflicting registration declarations");
    internal static readonly DiagnosticDescriptor ExistingCallback = Rule("ZEEKGEN007", "Generated module callback already exists");

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var candidates = context.SyntaxProvider.CreateSyntaxProvider(
            static (node, _) => node is TypeDeclarationSyntax type && (type.BaseList is not null || type.AttributeLists.Count > 0),
            static (syntax, cancellation) => syntax.SemanticModel.GetDeclaredSymbol(syntax.Node, cancellation) as INamedTypeSymbol)
            .Where(static type => type is not null)
            .Select(static (type, _) => type!)
            .Collect();

        var resources = context.AdditionalTextsProvider
            .Combine(context.AnalyzerConfigOptionsProvider)
            .Select(static (item, _) => item.Item2.GetOptions(item.Item1).TryGetValue(
                "build_metadata.AdditionalFiles.IxvidorLocalizationPath",
                out var value) ? new ResourceFile(item.Item1, value) : null)
            .Where(static file => file is not null)
            .Select(static (file, _) => file!)
            .Collect();

        var rootNamespace = context.AnalyzerConfigOptionsProvider.Select(static (options, _) =>
        {
            options.GlobalOptions.TryGetValue("build_property.RootNamespace", out string? value);
            return value;
        });

        context.RegisterSourceOutput(
            candidates.Combine(resources).Combine(context.CompilationProvider).Combine(rootNamespace),
            (output, data) => Generate(output, data.Left.Left.Left, data.Left.Left.Right, data.Left.Right, data.Right));
    }

    private static DiagnosticDescriptor Rule(string id, string title) =>
        new(id, title, "{0}", "Ixvidor.Generators", DiagnosticSeverity.Error, true);

    private static void Generate(
        SourceProductionContext output,
        ImmutableArray<INamedTypeSymbol> candidates,
        ImmutableArray<ResourceFile> files,
        Compilation compilation,
        string? rootNamespace)
    {
        var types = new HashSet<INamedTypeSymbol>(candidates, SymbolEqualityComparer.Default)
            .OrderBy(type => type.ToDisplayString(), StringComparer.Ordinal)
            .ToArray();
        var contract = compilation.GetTypeByMetadataName("Ixvidor.Core.IIxvidorModule");
        var modules = types.Where(type => IsConcreteClass(type) && Implements(type, contract)).ToArray();
        var plans = new Dictionary<INamedTypeSymbol, ModuleOutput?>(SymbolEqualityComparer.Default);

        ModuleOutput? Plan(INamedTypeSymbol module)
        {
            if (plans.TryGetValue(module, out var existing))
            {
                return existing;
            }

            plans[module] = null;
            if (!IsConcreteClass(module)
                || module.ContainingType is not null
                || module.IsGenericType
                || module.IsFileLocal
                || module.IsRecord
                || !Implements(module, contract)
                || module.DeclaringSyntaxReferences.Length == 0
                || module.DeclaringSyntaxReferences.Any(reference => reference.GetSyntax(output.CancellationToken) is not ClassDeclarationSyntax { Modifiers: var modifiers } || !modifiers.Any(SyntaxKind.PartialKeyword)))
            {
                output.ReportDiagnostic(Diagnostic.Create(
                    InvalidModule,
                    module.Locations.FirstOrDefault(),
                    $"'{module}' must be a top-level, non-generic partial module class in this project. Handwritten registration remains available."));
                return null;
            }

            if (Implements(module, compilation.GetTypeByMetadataName("Ixvidor.Core.IGeneratedModule")))
            {
                output.ReportDiagnostic(Diagnostic.Create(
                    ExistingCallback,
                    module.Locations.FirstOrDefault(),
                    $"'{module}' already implements IGeneratedModule. Keep one owner of the generated callbacks."));
                return null;
            }

            return plans[module] = new ModuleOutput(module);
        }

        ModuleOutput? Resolve(AttributeData attribute, INamedTypeSymbol implementation)
        {
            var explicitModule = attribute.NamedArguments.FirstOrDefault(pair => pair.Key == "Module").Value.Value as ITypeSymbol;
            if (explicitModule is INamedTypeSymbol namedExplicitModule
                && SymbolEqualityComparer.Default.Equals(namedExplicitModule.ContainingAssembly, compilation.Assembly)
                && modules.Contains<ISymbol>(namedExplicitModule, SymbolEqualityComparer.Default))
            {
                return Plan(namedExplicitModule);
            }

            if (explicitModule is null && modules.Length == 1)
            {
                return Plan(modules[0]);
            }

            output.ReportDiagnostic(Diagnostic.Create(
                InvalidOwner,
                Location(attribute, implementation),
                explicitModule is not null
                    ? $"'{explicitModule}' must be a concrete module declared in this project."
                    : $"'{implementation}' needs one concrete module in this project, or an explicit Module = typeof(...). Found {modules.Length}."));
            return null;
        }

        foreach (var implementation in types)
        {
            output.CancellationToken.ThrowIfCancellationRequested();
            foreach (var attribute in implementation.GetAttributes())
            {
                var name = AttributeName(attribute);
                var lifetime = name switch
                {
                    "Ixvidor.Core.SingletonAttribute" or "Ixvidor.Core.SingletonAttribute`1" => "Singleton",
                    "Ixvidor.Core.ScopedAttribute" or "Ixvidor.Core.ScopedAttribute`1" => "Scoped",
                    "Ixvidor.Core.TransientAttribute" or "Ixvidor.Core.TransientAttribute`1" => "Transient",
                    _ => null
                };
                if (lifetime is not null)
                {
                    if (Resolve(attribute, implementation) is { } plan)
                    {
                        RegistrationDeclarations.AddService(output, compilation, plan, implementation, attribute, lifetime);
                    }
                }
                else if (name == "Ixvidor.Avalonia.ViewAttribute`1" && Resolve(attribute, implementation) is { } plan)
                {
                    RegistrationDeclarations.AddView(output, compilation, plan, implementation, attribute);
                }
                else if ((name == "Ixvidor.Core.DependsOnAttribute" || name == "Ixvidor.Avalonia.LocalizationResourceAttribute")
                    && Plan(implementation) is { } dependencyPlan
                    && name == "Ixvidor.Core.DependsOnAttribute")
                {
                    AddDependencies(output, compilation, contract, dependencyPlan, attribute);
                }
            }
        }

        var plansToEmit = plans.Values.Where(plan => plan is not null).Select(plan => plan!)
            .OrderBy(plan => plan.Type.ToDisplayString(), StringComparer.Ordinal).ToArray();
        LocalizationGeneration.Generate(output, plansToEmit, files, compilation, rootNamespace);
        foreach (var plan in plansToEmit)
        {
            output.AddSource(HintName(plan.Type.ToDisplayString(), "Module"), SourceText.From(WriteModule(plan), Encoding.UTF8));
        }
    }

    private static void AddDependencies(SourceProductionContext output, Compilation compilation, INamedTypeSymbol? contract, ModuleOutput plan, AttributeData attribute)
    {
        var collection = attribute.ConstructorArguments.FirstOrDefault();
        if (collection.Kind != TypedConstantKind.Array || collection.IsNull)
        {
            output.ReportDiagnostic(Diagnostic.Create(InvalidDependency, Location(attribute, plan.Type), "DependsOn requires module types, not a null array."));
            return;
        }

        foreach (var item in collection.Values)
        {
            if (item.Value is not INamedTypeSymbol dependency
                || !IsConcreteClass(dependency)
                || !IsClosed(dependency)
                || !Implements(dependency, contract)
                || !HasDefaultConstructor(dependency)
                || !CanReference(compilation, dependency, plan.Type))
            {
                output.ReportDiagnostic(Diagnostic.Create(
                    InvalidDependency,
                    Location(attribute, plan.Type),
                    $"'{item.Value}' must be an accessible, closed module class with a public parameterless constructor."));
                continue;
            }

            if (!plan.Dependencies.Contains(dependency, SymbolEqualityComparer.Default))
            {
                plan.Dependencies.Add(dependency);
            }
        }
    }

    internal static string AttributeName(AttributeData attribute) =>
        attribute.AttributeClass is { ContainingType: null } type
            ? type.ContainingNamespace.ToDisplayString() + "." + type.MetadataName
            : string.Empty;

    internal static Location? Location(AttributeData attribute, INamedTypeSymbol type) =>
        attribute.ApplicationSyntaxReference?.GetSyntax().GetLocation() ?? type.Locations.FirstOrDefault();

    internal static string TypeName(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

    internal static string HintName(string qualifiedName, string kind)
    {
        // Source file names are case-insensitive on some filesystems. Encode case so distinct
        // identities cannot collide after the build moves everything into an obj directory.
        var builder = new StringBuilder();
        foreach (var c in qualifiedName)
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.')
            {
                builder.Append(c);
            }
            else
            {
                builder.Append('-').Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return builder.Append('.').Append(kind).Append(".g.cs").ToString();
    }

    internal static bool IsConcreteClass(INamedTypeSymbol type) =>
        type.TypeKind == TypeKind.Class && !type.IsAbstract && !type.IsStatic;

    internal static bool Implements(INamedTypeSymbol type, INamedTypeSymbol? contract) =>
        contract is not null && type.AllInterfaces.Contains(contract, SymbolEqualityComparer.Default);

    internal static bool IsClosed(ITypeSymbol type) => type switch
    {
        INamedTypeSymbol named =>
            !named.IsUnboundGenericType && named.TypeArguments.All(IsClosed) && (named.ContainingType is null || IsClosed(named.ContainingType)),
        IArrayTypeSymbol array => IsClosed(array.ElementType),
        _ => type.TypeKind is not TypeKind.TypeParameter and not TypeKind.Error
    };

    internal static bool CanReference(Compilation compilation, ITypeSymbol type, INamedTypeSymbol module)
    {
        for (INamedTypeSymbol? current = type as INamedTypeSymbol; current is not null; current = current.ContainingType)
        {
            if (current.IsFileLocal)
            {
                return false;
            }
        }

        return compilation.IsSymbolAccessibleWithin(type, module);
    }

    internal static bool HasDefaultConstructor(INamedTypeSymbol type) =>
        type.InstanceConstructors.Any(constructor => constructor.DeclaredAccessibility == Accessibility.Public && constructor.Parameters.Length == 0);

    private static string WriteModule(ModuleOutput plan)
    {
        var module = plan.Type;
        var builder = new StringBuilder("// <auto-generated/>\n#nullable enable\n");
        if (!module.ContainingNamespace.IsGlobalNamespace)
        {
            builder.Append("namespace ").Append(module.ContainingNamespace.ToDisplayString()).Append(";\n\n");
        }

        builder.Append("partial class @").Append(module.Name)
            .Append(" : global::Ixvidor.Core.IGeneratedModule\n{\n")
            .Append("    void global::Ixvidor.Core.IGeneratedModule.ConfigureGeneratedModule(global::Ixvidor.Core.ModuleBuilder builder)\n    {\n");
        foreach (var dependency in plan.Dependencies)
        {
            builder.Append("        builder.AddModule<").Append(TypeName(dependency)).Append(">();\n");
        }

        builder.Append("    }\n\n    void global::Ixvidor.Core.IGeneratedModule.ConfigureGeneratedServices(global::Ixvidor.Core.ModuleContext context)\n    {\n");
        foreach (var service in plan.Services)
        {
            builder.Append("        global::Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions.TryAdd")
                .Append(service.Lifetime).Append('<').Append(TypeName(service.Service));
            if (!SymbolEqualityComparer.Default.Equals(service.Service, service.Implementation))
            {
                builder.Append(", ").Append(TypeName(service.Implementation));
            }

            builder.Append(">(context.Services);\n");
        }

        foreach (var view in plan.Views)
        {
            builder.Append("        global::Ixvidor.Avalonia.ViewExtensions.AddView<")
                .Append(TypeName(view.View)).Append(", ").Append(TypeName(view.ViewModel)).Append(">(context.Services");
            if (view.Name is not null)
            {
                builder.Append(", name: ")
                    .Append(SymbolDisplay.FormatLiteral(view.Name, true));
            }

            if (view.Retention is not null)
            {
                builder.Append(", retention: global::Ixvidor.Avalonia.NavigationRetention.").Append(view.Retention);
            }

            builder.Append(");\n");
        }

        builder.Append(plan.Localization);
        return builder.Append("    }\n}\n").ToString();
    }

}
