/*
 * Runs ModuleGenerator over one C# source the way a build does. It supplies additional files and
 * analyzer options, then exposes three results: the generator's diagnostic ids, the error
 * diagnostics of the updated compilation, and the concatenated generated text. The nested File,
 * Options and Values classes stand in for the additional texts and the build properties and
 * metadata that a project would provide.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Ixvidor.Generators.Tests;

/// <summary>Runs ModuleGenerator as the compiler does, over sources that reference the runtime stand-in.</summary>
internal sealed class GeneratorRun
{
    /// <summary>
    /// Every assembly listed for the running host is referenced, so the sample source can use the
    /// runtime types that the test process has loaded.
    /// </summary>
    private static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
        .Split(Path.PathSeparator)
        .Select(path => MetadataReference.CreateFromFile(path))
        .ToArray();

    /// <summary>Sources, then additional files as (project-relative path, text); a path given as "-name" has no metadata.</summary>
    public GeneratorRun(string source, params (string Path, string Text)[] files)
    {
        var compilation = CSharpCompilation.Create(
            "Sample",
            [CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Latest))],
            References,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        // The leading '-' is stripped, so a marked file is still passed to the generator under its
        // plain path.
        var texts = files.Select(file => (AdditionalText)new File(file.Path.TrimStart('-'), file.Text)).ToImmutableArray();
        // Only unmarked paths get the localization path metadata; Options returns null for the
        // rest.
        var options = new Options(files.Where(file => !file.Path.StartsWith('-')).Select(file => file.Path).ToHashSet());
        CSharpGeneratorDriver.Create([new ModuleGenerator().AsSourceGenerator()], texts, (CSharpParseOptions)compilation.SyntaxTrees[0].Options, options)
            .RunGeneratorsAndUpdateCompilation(compilation, out var output, out var diagnostics);
        Diagnostics = diagnostics.Select(diagnostic => diagnostic.Id).ToArray();
        Errors = output.GetDiagnostics().Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).ToArray();
        // The input tree comes first and is skipped, leaving only the trees the generator added.
        Generated = string.Concat(output.SyntaxTrees.Skip(1).Select(tree => tree.ToString()));
    }

    /// <summary>The generator's own diagnostic ids.</summary>
    public string[] Diagnostics { get; }

    /// <summary>Errors of the compilation that holds the generated code.</summary>
    public Diagnostic[] Errors { get; }

    public string Generated { get; }

    private sealed class File(string path, string text) : AdditionalText
    {
        public override string Path => path;
        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }

    private sealed class Options(HashSet<string> inputs) : AnalyzerConfigOptionsProvider
    {
        /// <summary>
        /// RootNamespace "Sample" is the prefix that generated resource names start with, as in
        /// "Sample.Resources.Strings".
        /// </summary>
        public override AnalyzerConfigOptions GlobalOptions { get; } = new Values("build_property.RootNamespace", "Sample");
        /// <summary>
        /// Source trees get no options at all: an empty key with a null value never matches.
        /// </summary>
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => new Values(string.Empty, null);
        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) =>
            new Values("build_metadata.AdditionalFiles.IxvidorLocalizationPath", inputs.Contains(textFile.Path) ? textFile.Path : null);
    }

    private sealed class Values(string key, string? value) : AnalyzerConfigOptions
    {
        public override bool TryGetValue(string name, [NotNullWhen(true)] out string? result)
        {
            // Each Values instance answers a single key; any other name gives null and false.
            result = name == key ? value : null;
            return result is not null;
        }
    }
}
