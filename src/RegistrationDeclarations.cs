/*
 * Validates one service or view attribute on a class and either appends it to a module's plan or
 * reports a diagnostic and adds nothing. Each method first checks that the class is concrete,
 * closed and referenceable from the module. It then rejects an entry that clashes with one already
 * in the plan, so the first declaration that is processed stays.
 */
using System.Linq;
using Microsoft.CodeAnalysis;

namespace Ixvidor.Generators;

/// <summary>把服务与视图声明加入模块计划</summary>
internal static class RegistrationDeclarations
{
    /// <summary>[Singleton]/[Scoped]/[Transient] 注册自身，泛型形式注册为 TService</summary>
    public static void AddService(SourceProductionContext output, Compilation compilation, ModuleOutput plan, INamedTypeSymbol implementation, AttributeData attribute, string lifetime)
    {
        // A generic attribute such as Scoped<IGreeter> registers under its type argument. The
        // non-generic form registers the class as itself, which makes the conversion check below
        // an identity.
        var service = attribute.AttributeClass!.IsGenericType ? attribute.AttributeClass.TypeArguments[0] : implementation;
        var conversion = compilation.ClassifyCommonConversion(implementation, service);
        if (!ModuleGenerator.IsConcreteClass(implementation)
            || !ModuleGenerator.IsClosed(implementation)
            || !ModuleGenerator.CanReference(compilation, implementation, plan.Type)
            || !ModuleGenerator.CanReference(compilation, service, plan.Type)
            || !(conversion.IsIdentity || conversion is { IsImplicit: true, IsReference: true }))
        {
            output.ReportDiagnostic(Diagnostic.Create(
                ModuleGenerator.InvalidService,
                ModuleGenerator.Location(attribute, implementation),
                $"'{implementation}' must be an accessible, closed concrete class assignable to '{service}'."));
            return;
        }

        // Duplicates are judged by service type alone. Two classes under one service type
        // therefore conflict even when their lifetimes differ, while one class may appear under
        // several service types.
        if (plan.Services.Any(item => SymbolEqualityComparer.Default.Equals(item.Service, service)))
        {
            output.ReportDiagnostic(Diagnostic.Create(
                ModuleGenerator.Conflict,
                ModuleGenerator.Location(attribute, implementation),
                $"'{service}' is registered more than once in '{plan.Type}'. Keep one declaration for each service."));
            return;
        }

        plan.Services.Add(new ServiceOutput(lifetime, service, implementation));
    }

    /// <summary>[View&lt;TViewModel&gt;] 注册视图、视图模型、名称与保留方式</summary>
    public static void AddView(SourceProductionContext output, Compilation compilation, ModuleOutput plan, INamedTypeSymbol implementation, AttributeData attribute)
    {
        var viewModel = attribute.AttributeClass!.TypeArguments[0];
        var arguments = attribute.NamedArguments.ToDictionary(pair => pair.Key, pair => pair.Value);
        var name = arguments.TryGetValue("Name", out var nameValue) ? nameValue.Value as string : null;
        // The enum value is mapped back to the member name whose constant matches it. A value with
        // no named member, such as (NavigationRetention)7, becomes an empty string, which the
        // check below rejects. An absent Retention stays null.
        var retention = arguments.TryGetValue("Retention", out var retentionValue)
            ? retentionValue.Type?.GetMembers().OfType<IFieldSymbol>().FirstOrDefault(field => field.HasConstantValue && Equals(field.ConstantValue, retentionValue.Value))?.Name ?? string.Empty
            : null;
        if (!ModuleGenerator.IsConcreteClass(implementation)
            || !ModuleGenerator.IsClosed(implementation)
            || !ModuleGenerator.CanReference(compilation, implementation, plan.Type)
            || !ModuleGenerator.CanReference(compilation, viewModel, plan.Type)
            || retention == string.Empty)
        {
            output.ReportDiagnostic(Diagnostic.Create(
                ModuleGenerator.InvalidView,
                ModuleGenerator.Location(attribute, implementation),
                $"'{implementation}' must be an accessible, closed concrete view class with an accessible view model and a named Retention."));
            return;
        }

        // A view conflicts when the same class is already paired or when a non-null name repeats.
        // Views without a name never clash by name.
        if (plan.Views.Any(item => SymbolEqualityComparer.Default.Equals(item.View, implementation) || (name is not null && item.Name == name)))
        {
            output.ReportDiagnostic(Diagnostic.Create(
                ModuleGenerator.Conflict,
                ModuleGenerator.Location(attribute, implementation),
                $"'{implementation}' repeats a view or the view name '{name}' in '{plan.Type}'."));
            return;
        }

        plan.Views.Add(new ViewOutput(implementation, viewModel, name, retention));
    }
}
