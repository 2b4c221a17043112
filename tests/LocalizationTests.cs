/*
 * Checks the localization output of the generator. Resx, JSON and compiled AXAML resources
 * declared on a module must yield key constant classes and registration calls, and Keys, Prefix
 * and ResourceName must change names and values. Malformed resources must produce a diagnostic
 * while the generated code still compiles.
 */
using Xunit;

namespace Ixvidor.Generators.Tests;

public sealed class LocalizationTests
{
    /// <summary>
    /// A module named Shell in namespace App; Run inserts the attribute text just before its
    /// declaration.
    /// </summary>
    private const string Module = "using Ixvidor.Core; using Ixvidor.Avalonia; namespace App;\npublic partial class Shell : IIxvidorModule;\n";

    private static string Resx(string key, string text) =>
        $"<root><data name=\"{key}\" xml:space=\"preserve\"><value>{text}</value></data></root>";

    private static string Axaml(string type, string key, string text) =>
        $"<ResourceDictionary xmlns=\"https://github.com/avaloniaui\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" x:Class=\"{type}\"><x:String x:Key=\"{key}\">{text}</x:String></ResourceDictionary>";

    /// <summary>
    /// Labels and LabelsDe are declared as dictionary classes so that the generated
    /// AddDictionary&lt;T&gt; and AddCulture&lt;T&gt; calls compile.
    /// </summary>
    private static GeneratorRun Run(string attributes, params (string Path, string Text)[] files) =>
        new(Module.Replace("public partial", attributes + " public partial") + """
            public class Labels : Avalonia.Controls.ResourceDictionary;
            public class LabelsDe : Avalonia.Controls.ResourceDictionary;
            """, files);

    [Fact]
    public void EachKindOfResourceGetsKeysAndRegistration()
    {
        var run = Run(
            """[LocalizationResource("Resources/Strings.resx"), LocalizationResource("Resources/Messages.json"), LocalizationResource("Resources/Labels.axaml")]""",
            ("Resources/Strings.resx", Resx("Title", "Example")),
            ("Resources/Strings.de.resx", Resx("Title", "Beispiel")),
            ("Resources/Messages.json", """{ "welcome": "Welcome" }"""),
            ("Resources/Messages.de.json", """{ "welcome": "Willkommen", "save-file": "Datei speichern" }"""),
            ("Resources/Messages.Errors.json", """{ "failed": "Failed" }"""),
            ("Resources/Labels.axaml", Axaml("App.Labels", "Save", "Save")),
            ("Resources/Labels.de.axaml", Axaml("App.LabelsDe", "Save", "Speichern")));

        Assert.Empty(run.Errors);
        Assert.Contains("public static partial class @StringsKeys", run.Generated);
        Assert.Contains("public const string @Title = \"Title\";", run.Generated);
        // "save-file" exists only in Messages.de.json yet still becomes a constant, so keys from
        // culture files count. The dash is dropped and each word is capitalized.
        Assert.Contains("public const string @SaveFile = \"save-file\";", run.Generated);
        Assert.Contains("public const string @Save = \"Save\";", run.Generated);
        Assert.Contains("resources.AddResx(new global::System.Resources.ResourceManager(\"Sample.Resources.Strings\", typeof(global::App.Shell).Assembly));", run.Generated);
        // The JSON resource name is the root namespace plus the path with slashes turned into
        // dots. Each culture file adds an AddCulture call named by its culture segment.
        Assert.Contains("resources.AddJsonResource(\"Sample.Resources.Messages.json\")\n                .AddCulture(\"de\", \"Sample.Resources.Messages.de.json\");", run.Generated);
        // Messages.Errors.json is not taken as a culture of Messages.json: no text containing
        // Errors appears in the output.
        Assert.DoesNotContain("Errors", run.Generated);
        // AXAML cultures are registered by the x:Class type of each culture file.
        Assert.Contains("resources.AddDictionary<global::App.Labels>()\n                .AddCulture<global::App.LabelsDe>(\"de\");", run.Generated);
    }

    [Fact]
    public void KeysPrefixAndResourceNameShapeTheOutput()
    {
        var run = Run(
            """[LocalizationResource("Resources/Messages.json", Keys = "Texts", Prefix = "app.", ResourceName = "Custom.Messages.json")]""",
            ("Resources/Messages.json", """{ "app.welcome": "Welcome" }"""),
            ("Resources/Messages.de.json", """{ "app.welcome": "Willkommen" }"""));

        Assert.Empty(run.Errors);
        Assert.Contains("public static partial class @Texts", run.Generated);
        // With Prefix "app.", the constant name drops the prefix while the value keeps the full
        // key.
        Assert.Contains("public const string @Welcome = \"app.welcome\";", run.Generated);
        // ResourceName replaces the derived base name, and ".de" is inserted before its extension
        // for the culture file.
        Assert.Contains("resources.AddJsonResource(\"Custom.Messages.json\")\n                .AddCulture(\"de\", \"Custom.Messages.de.json\");", run.Generated);
    }

    /// <summary>
    /// Expected ZEEKLOC002 cases: a file without path metadata, a .txt file, a path leaving its
    /// folder, a non-string JSON value, and two culture files differing only in case. Expected
    /// ZEEKLOC003 cases: a key outside the Prefix, and two keys that differ only in punctuation.
    /// The embedded quote in one path closes the string, so that attribute reads
    /// LocalizationResource("Resources/S.json", Prefix = "app.").
    /// </summary>
    [Theory]
    [InlineData("ZEEKLOC002", "Resources/S.json", "-Resources/S.json", "{}")]
    [InlineData("ZEEKLOC002", "Resources/S.txt", "Resources/S.txt", "{}")]
    [InlineData("ZEEKLOC002", "Resources/../S.json", "S.json", "{}")]
    [InlineData("ZEEKLOC002", "Resources/S.json", "Resources/S.json", """{ "count": 1 }""")]
    [InlineData("ZEEKLOC002", "Resources/S.json", "Resources/S.json", "{}", "Resources/S.de.json", "{}", "Resources/S.DE.json", "{}")]
    [InlineData("ZEEKLOC003", "Resources/S.json\", Prefix = \"app.", "Resources/S.json", """{ "app.a": "A", "other": "B" }""")]
    [InlineData("ZEEKLOC003", "Resources/S.json", "Resources/S.json", """{ "a.b": "A", "a-b": "B" }""")]
    public void InvalidResourcesAreReported(string id, string path, params string[] files)
    {
        var run = Run(
            $"[LocalizationResource(\"{path}\")]",
            files.Chunk(2).Select(file => (file[0], file[1])).ToArray());

        Assert.Contains(id, run.Diagnostics);
        // The resource is reported without leaving compile errors in the generated code.
        Assert.Empty(run.Errors);
    }
}
