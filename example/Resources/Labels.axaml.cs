/*
 * Base resource dictionary whose content is loaded from its compiled XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Example.Resources;

public sealed partial class Labels : ResourceDictionary
{
    public Labels() => AvaloniaXamlLoader.Load(this);
}
