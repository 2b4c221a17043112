/*
 * Reads one resource input and turns it into a sorted key list, choosing the parser by the
 * extension passed in. ResourceFile supplies the text and a slash-normalized path for messages;
 * Read branches to JSON, RESX or compiled AXAML handling, rejects any entry that is not plain text
 * with FormatException, and passes the keys through ValidateKeys, so every ParsedResource holds
 * unique, non-blank, ordinally sorted keys. Only the AXAML branch also records the x:Class type
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Ixvidor.Generators;

/// <summary>一个资源输入及其项目相对路径</summary>
internal sealed class ResourceFile(AdditionalText input, string relativePath)
{
    /// <summary>
    /// Backslashes become forward slashes so paths compare ordinally with group paths written
    /// either way.
    /// </summary>
    public string Path { get; } = relativePath.Replace('\\', '/');
    public string Read(CancellationToken cancellationToken) => input.GetText(cancellationToken)?.ToString() ?? string.Empty;
}

/// <summary>解析后的资源契约</summary>
internal sealed class ParsedResource(string[] keys, string? dictionaryType = null)
{
    public string[] Keys { get; } = keys;
    public string? DictionaryType { get; } = dictionaryType;
}

/// <summary>确定性读取 Avalonia 可编译的 RESX/AXAML 字典和 JSON</summary>
internal static class LocalizationResourceReader
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
    public static ParsedResource Read(ResourceFile file, string extension, CancellationToken cancellationToken)
    {
        var text = file.Read(cancellationToken);
        if (extension == ".json")
        {
            // The JSON reader maps the document to XML: the root gets type="object" and each
            // member becomes an element whose type attribute names its JSON kind.
            using var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(text), XmlDictionaryReaderQuotas.Max);
            var root = XElement.Load(reader);
            if (root.Attribute("type")?.Value != "object")
                throw new FormatException($"Localization JSON '{file.Path}' must be an object of strings.");
            var entries = root.Elements().ToArray();
            if (entries.Any(item => item.Attribute("type")?.Value != "string"))
                throw new FormatException($"Localization JSON '{file.Path}' must contain only string values.");
            // A member name that is not a valid XML name is carried in an "item" attribute, so
            // that attribute wins over the element name.
            return new ParsedResource(ValidateKeys(file, entries.Select(item => item.Attribute("item")?.Value ?? item.Name.LocalName)));
        }
        var document = XElement.Parse(text);
        if (extension == ".resx")
        {
            if (document.Name.LocalName != "root")
                throw new FormatException($"'{file.Path}' is not a RESX document.");
            var data = document.Elements("data").ToArray();
            // A type attribute passes only when its first comma-separated part is System.String,
            // as in "System.String, mscorlib".
            if (data.Any(item => item.Element("value") is null || item.Attribute("mimetype") is not null || (item.Attribute("type") is { } type && type.Value.Split(',')[0].Trim() != typeof(string).FullName)))
                throw new FormatException($"Localization RESX '{file.Path}' must contain only text entries.");
            return new ParsedResource(ValidateKeys(file, data.Select(item => item.Attribute("name")?.Value)));
        }
        var dictionaryType = document.Attribute(Xaml + "Class")?.Value;
        if (document.Name.LocalName != "ResourceDictionary" || string.IsNullOrWhiteSpace(dictionaryType))
            throw new FormatException($"Localization AXAML '{file.Path}' must be a compiled ResourceDictionary with x:Class.");
        if (document.Elements().Any(item => item.Name != Xaml + "String"))
            throw new FormatException($"Localization AXAML '{file.Path}' must contain direct x:String entries. Register styles and other resources separately.");
        return new ParsedResource(ValidateKeys(file, document.Elements().Select(item => item.Attribute(Xaml + "Key")?.Value)), dictionaryType);
    }
    private static string[] ValidateKeys(ResourceFile file, IEnumerable<string?> keys)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in keys)
            if (string.IsNullOrWhiteSpace(key) || !set.Add(key!))
                throw new FormatException($"Resource '{file.Path}' contains an empty or duplicate text key '{key}'.");
        // The ordinal sort keeps generated constants in a stable order across builds.
        return set.OrderBy(static key => key, StringComparer.Ordinal).ToArray();
    }
}
