using Ixvidor.Avalonia;
using Ixvidor.Core;

namespace Example;

/// <summary>The shared services and texts.</summary>
[LocalizationResource("Resources/Strings.resx")]
public sealed partial class CoreModule : IIxvidorModule;

/// <summary>The application, built on CoreModule.</summary>
[DependsOn(typeof(CoreModule))]
[LocalizationResource("Resources/Messages.json", Prefix = "app.")]
[LocalizationResource("Resources/Labels.axaml")]
public sealed partial class AppModule : IIxvidorModule;
