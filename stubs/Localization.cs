// Stand-in for the Ixvidor runtime's localization, written from the calls of the generated code.
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.Json;
using Avalonia.Controls;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixvidor.Avalonia;

/// <summary>Declares a group of text resources of a module: a base file and its culture files.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class LocalizationResourceAttribute(string path) : Attribute
{
    public string Path { get; } = path;
    public string? Keys { get; set; }
    public string? Prefix { get; set; }
    public string? ResourceName { get; set; }
}

public static class LocalizationExtensions
{
    /// <summary>Registers the module's text resources and the localizer that reads them.</summary>
    public static void AddLocalization(this ModuleContext context, Action<LocalizationBuilder> configure)
    {
        var builder = new LocalizationBuilder(context.Module.GetType().Assembly);
        configure(builder);
        foreach (var resource in builder.Resources)
        {
            context.Services.AddSingleton(resource);
        }

        context.Services.TryAddSingleton<Localizer>();
    }
}

/// <summary>Collects the text resources of one module.</summary>
public sealed class LocalizationBuilder(Assembly assembly)
{
    internal List<LocalizedResource> Resources { get; } = [];

    public void AddResx(ResourceManager manager) => Resources.Add(new LocalizedResource(assembly, manager));

    /// <summary>A JSON object of strings, embedded in the module assembly under the name.</summary>
    public LocalizedResource AddJsonResource(string resourceName) => Add(new LocalizedResource(assembly, null).AddCulture(string.Empty, resourceName));

    /// <summary>A compiled resource dictionary of x:String entries.</summary>
    public LocalizedResource AddDictionary<T>() where T : ResourceDictionary, new() => Add(new LocalizedResource(assembly, null).AddCulture<T>(string.Empty));

    private LocalizedResource Add(LocalizedResource resource)
    {
        Resources.Add(resource);
        return resource;
    }
}

/// <summary>One group of texts: a base and its cultures, looked up from the culture towards the base.</summary>
public sealed class LocalizedResource(Assembly assembly, ResourceManager? manager)
{
    private readonly Dictionary<string, Lazy<Func<string, string?>>> cultures = new(StringComparer.OrdinalIgnoreCase);

    public LocalizedResource AddCulture(string culture, string resourceName)
    {
        cultures[culture] = new(() =>
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"'{assembly.GetName().Name}' has no embedded resource '{resourceName}'.");
            var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            return key => texts.GetValueOrDefault(key);
        });
        return this;
    }

    public LocalizedResource AddCulture<T>(string culture) where T : ResourceDictionary, new()
    {
        cultures[culture] = new(() =>
        {
            var dictionary = new T();
            return key => dictionary.TryGetResource(key, null, out var value) ? value as string : null;
        });
        return this;
    }

    public string? Find(string key, CultureInfo culture)
    {
        if (manager is not null)
        {
            return manager.GetString(key, culture);
        }

        for (var current = culture; ; current = current.Parent)
        {
            if (cultures.TryGetValue(current.Name, out var texts) && texts.Value(key) is { } text)
            {
                return text;
            }

            if (current.Name.Length == 0)
            {
                return null;
            }
        }
    }
}

/// <summary>Looks a key up in every registered resource.</summary>
public sealed class Localizer(IEnumerable<LocalizedResource> resources)
{
    public string? GetString(string key, CultureInfo culture) =>
        resources.Select(resource => resource.Find(key, culture)).FirstOrDefault(text => text is not null);
}
