using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Ixvidor.Generators;

/// <summary>资源注册与模块键类的生成</summary>
internal static class LocalizationGeneration
{
    private const string AttributeName = "Ixvidor.Avalonia.LocalizationResourceAttribute";
    internal static readonly DiagnosticDescriptor InvalidResource = Rule("ZEEKLOC002", "Invalid localization resource");
    internal static readonly DiagnosticDescriptor InvalidKeys = Rule("ZEEKLOC003", "Conflicting localization keys");
    private static readonly HashSet<string> Cultures = new(CultureInfo.GetCultures(CultureTypes.AllCultures).Select(static culture => culture.Name), StringComparer.OrdinalIgnoreCase);

    private static DiagnosticDescriptor Rule(string id, string title) => new(id, title, "{0}", "Ixvidor.Localization", DiagnosticSeverity.Error, true);

    /// <summary>生成每个模块的 C# 常量与注册代码</summary>
    public static void Generate(SourceProductionContext output, ModuleOutput[] modules, ImmutableArray<ResourceFile> files, Compilation compilation, string? rootNamespace)
    {
        if (modules.Length == 0)
            return;
        var loaded = files.GroupBy(static file => file.Path, StringComparer.Ordinal).Select(static group => group.First()).ToArray();
        var classes = new Dictionary<string, KeyClass>(StringComparer.Ordinal);
        foreach (var module in modules)
        {
            var symbol = module.Type;
            var attributes = symbol.GetAttributes().Where(item => ModuleGenerator.AttributeName(item) == AttributeName).ToArray();
            if (attributes.Length == 0)
                continue;
            output.CancellationToken.ThrowIfCancellationRequested();
            var location = symbol.Locations.FirstOrDefault();
            var groups = new List<ResourceGroup>();
            var bases = new HashSet<string>(StringComparer.Ordinal);
            foreach (var attribute in attributes)
            {
                var declared = attribute.ApplicationSyntaxReference?.GetSyntax().GetLocation() ?? location;
                try
                {
                    var group = CreateGroup(attribute, rootNamespace ?? compilation.AssemblyName ?? string.Empty, loaded, output.CancellationToken);
                    if (!bases.Add(group.Base.Path))
                        throw new FormatException($"Resource group '{group.Base.Path}' is declared more than once in '{symbol}'.");
                    ValidateDictionaryTypes(group, compilation);
                    groups.Add(group);
                    AddKeys(output, classes, symbol.ContainingNamespace, group, declared);
                }
                catch (Exception error) when (error is ArgumentException or FormatException or XmlException or System.Runtime.Serialization.SerializationException)
                {
                    output.ReportDiagnostic(Diagnostic.Create(InvalidResource, declared, error.Message));
                }
            }
            if (groups.Count > 0)
                module.Localization = WriteRegistration(symbol, groups);
        }
        foreach (var pair in classes.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            output.AddSource(ModuleGenerator.HintName(pair.Key, "Keys"), SourceText.From(WriteKeys(pair.Value), Encoding.UTF8));
    }
    private static ResourceGroup CreateGroup(AttributeData attribute, string rootNamespace, ResourceFile[] files, CancellationToken cancellationToken)
    {
        var path = attribute.ConstructorArguments.FirstOrDefault().Value as string;
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            throw new ArgumentException("A localization group must name a non-empty project-relative base file.");
        path = path.Replace('\\', '/');
        if (path.Split('/').Any(static part => part == "." || part == ".."))
            throw new ArgumentException("Localization paths must identify files within the module project, without '.' or '..' segments.");
        var extension = Path.GetExtension(path);
        if (extension is not (".resx" or ".axaml" or ".json"))
            throw new FormatException($"Localization resource '{path}' must be .resx, .axaml or .json.");
        var baseFile = files.SingleOrDefault(file => file.Path == path) ?? throw new FormatException($"Localization base file '{path}' is not a compiler input. Import Ixvidor.Generators.targets and check the filename casing.");
        var stem = path[..^extension.Length];
        var variantFiles = new Dictionary<string, ResourceFile>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = baseFile };
        foreach (var file in files.Where(item => item.Path.StartsWith(stem + ".", StringComparison.Ordinal) && item.Path.EndsWith(extension, StringComparison.Ordinal) && item.Path != path))
        {
            var tag = file.Path[(stem.Length + 1)..^extension.Length];
            if (!Cultures.Contains(tag))
                continue;
            var culture = CultureInfo.GetCultureInfo(tag);
            if (culture.Name.Length == 0 || variantFiles.ContainsKey(culture.Name))
                throw new FormatException($"Localization group '{path}' repeats culture '{tag}'.");
            variantFiles.Add(culture.Name, file);
        }
        var options = attribute.NamedArguments.ToDictionary(static pair => pair.Key, static pair => pair.Value.Value as string, StringComparer.Ordinal);
        var keyClass = Value(options, "Keys") ?? Path.GetFileNameWithoutExtension(path) + "Keys";
        if (!SyntaxFacts.IsValidIdentifier(keyClass))
            throw new FormatException($"'{keyClass}' is not a valid localization key class name.");
        var prefix = Value(options, "Prefix") ?? string.Empty;
        var resourceName = Value(options, "ResourceName") ?? ((rootNamespace.Length == 0 ? "" : rootNamespace + ".") + (extension == ".resx" ? path[..^extension.Length] : path).Replace('/', '.'));
        if (extension == ".json" && !resourceName.EndsWith(".json", StringComparison.Ordinal))
            throw new FormatException("A JSON ResourceName must include its .json extension.");
        var variants = variantFiles.OrderBy(static pair => pair.Key, StringComparer.Ordinal).Select(pair => new ResourceVariant(pair.Key, pair.Value, LocalizationResourceReader.Read(pair.Value, extension, cancellationToken))).ToArray();
        return new(baseFile, extension, resourceName, keyClass, prefix, variants);
    }
    private static string? Value(Dictionary<string, string?> values, string key) => values.TryGetValue(key, out var item) ? item : null;
    private static void ValidateDictionaryTypes(ResourceGroup group, Compilation compilation)
    {
        if (group.Extension != ".axaml")
            return;
        foreach (var variant in group.Variants)
        {
            var type = compilation.GetTypeByMetadataName(variant.Resource.DictionaryType!);
            if (type is null || type.IsAbstract || !type.InstanceConstructors.Any(constructor => constructor.DeclaredAccessibility == Accessibility.Public && constructor.Parameters.Length == 0))
                throw new FormatException($"Compiled dictionary '{variant.Resource.DictionaryType}' must have a public parameterless constructor.");
            var inherits = false;
            for (var baseType = type; baseType is not null; baseType = baseType.BaseType)
                if (baseType.ToDisplayString() == "Avalonia.Controls.ResourceDictionary")
                    inherits = true;
            if (!inherits)
                throw new FormatException($"'{type}' must derive from ResourceDictionary.");
            variant.DictionaryType = type;
        }
    }
    private static void AddKeys(SourceProductionContext output, Dictionary<string, KeyClass> classes, INamespaceSymbol scope, ResourceGroup group, Location? location)
    {
        var fullName = scope.IsGlobalNamespace ? group.KeysClass : $"{scope.ToDisplayString()}.{group.KeysClass}";
        if (!classes.TryGetValue(fullName, out var keyClass))
            classes.Add(fullName, keyClass = new KeyClass(scope.IsGlobalNamespace ? null : scope.ToDisplayString(), group.KeysClass));
        foreach (var key in group.Variants.SelectMany(static variant => variant.Resource.Keys).Distinct(StringComparer.Ordinal).OrderBy(static key => key, StringComparer.Ordinal))
        {
            if (!key.StartsWith(group.Prefix, StringComparison.Ordinal))
            {
                output.ReportDiagnostic(Diagnostic.Create(InvalidKeys, location, $"Key '{key}' does not start with the declared prefix '{group.Prefix}'."));
                continue;
            }
            var name = MakeIdentifier(key[group.Prefix.Length..]);
            if (!SyntaxFacts.IsValidIdentifier(name) || name == group.KeysClass || keyClass.Values.ContainsKey(name))
            {
                output.ReportDiagnostic(Diagnostic.Create(InvalidKeys, location, $"Key '{key}' cannot produce a unique valid constant '{name}' in '{fullName}'. Adjust the key, Prefix or Keys class."));
                continue;
            }
            keyClass.Values.Add(name, key);
        }
    }
    /// <summary>把文本键中的单词边界转换为大写开头的常量名</summary>
    private static string MakeIdentifier(string value)
    {
        var builder = new StringBuilder();
        var upper = true;
        foreach (var character in value)
        {
            if (!char.IsLetterOrDigit(character) && character != '_')
            {
                upper = true;
                continue;
            }
            if (builder.Length == 0 && char.IsDigit(character))
                builder.Append('_');
            builder.Append(upper ? char.ToUpperInvariant(character) : character);
            upper = false;
        }
        return builder.ToString();
    }
    /// <summary>合并同一模块 partial 类中的所有资源组</summary>
    private static string WriteRegistration(INamedTypeSymbol module, List<ResourceGroup> groups)
    {
        var code = new StringBuilder();
        code.Append("        global::Ixvidor.Avalonia.LocalizationExtensions.AddLocalization(context, resources =>\n        {\n");
        foreach (var group in groups)
        {
            if (group.Extension == ".resx")
                code.Append("            resources.AddResx(new global::System.Resources.ResourceManager(")
                    .Append(Literal(group.ResourceName)).Append(", typeof(")
                    .Append(module.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)).Append(").Assembly));\n");
            else
            {
                var baseline = group.Variants.Single(static variant => variant.Culture.Length == 0);
                if (group.Extension == ".json")
                    code.Append("            resources.AddJsonResource(").Append(Literal(group.ResourceName)).Append(')');
                else
                    code.Append("            resources.AddDictionary<").Append(ModuleGenerator.TypeName(baseline.DictionaryType!)).Append(">()");
                foreach (var variant in group.Variants.Where(static item => item.Culture.Length > 0))
                    if (group.Extension == ".json")
                    {
                        var root = group.Base.Path.Length - ".json".Length;
                        var suffix = variant.File.Path[root..];
                        var resource = group.ResourceName[..^".json".Length] + suffix;
                        code.Append("\n                .AddCulture(").Append(Literal(variant.Culture)).Append(", ").Append(Literal(resource)).Append(')');
                    }
                    else
                        code.Append("\n                .AddCulture<").Append(ModuleGenerator.TypeName(variant.DictionaryType!)).Append(">(").Append(Literal(variant.Culture)).Append(')');
                code.Append(";\n");
            }
        }
        return code.Append("        });\n").ToString();
    }
    /// <summary>输出公共静态键类，保留原字符串以供插值和复用</summary>
    private static string WriteKeys(KeyClass keys)
    {
        var code = new StringBuilder("// <auto-generated/>\n#nullable enable\n");
        if (keys.Namespace is not null)
            code.Append("namespace ").Append(keys.Namespace).Append(";\n\n");
        code.Append("/// <summary>\n/// 模块资源键；字符串值与原资源一致。\n/// </summary>\npublic static partial class @").Append(keys.Name).Append("\n{\n");
        foreach (var pair in keys.Values.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            code.Append("    /// <summary>\n    /// 本地化文本键。\n    /// </summary>\n    public const string ").Append('@').Append(pair.Key).Append(" = ").Append(Literal(pair.Value)).Append(";\n");
        return code.Append("}\n").ToString();
    }
    private static string Literal(string value) => SymbolDisplay.FormatLiteral(value, true);

    private sealed class ResourceGroup(ResourceFile baseline, string extension, string resourceName, string keysClass, string prefix, ResourceVariant[] variants)
    {
        public ResourceFile Base { get; } = baseline;
        public string Extension { get; } = extension;
        public string ResourceName { get; } = resourceName;
        public string KeysClass { get; } = keysClass;
        public string Prefix { get; } = prefix;
        public ResourceVariant[] Variants { get; } = variants;
    }
    private sealed class ResourceVariant(string culture, ResourceFile file, ParsedResource resource)
    {
        public string Culture { get; } = culture;
        public ResourceFile File { get; } = file;
        public ParsedResource Resource { get; } = resource;
        public INamedTypeSymbol? DictionaryType { get; set; }
    }
    private sealed class KeyClass(string? scope, string name)
    {
        public string? Namespace { get; } = scope;
        public string Name { get; } = name;
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    }
}
