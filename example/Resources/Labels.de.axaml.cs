/*
 * Culture dictionary for "de", loaded from its own compiled XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Example.Resources;

public sealed partial class LabelsDe : ResourceDictionary
{
    public LabelsDe() => AvaloniaXamlLoader.Load(this);
}
