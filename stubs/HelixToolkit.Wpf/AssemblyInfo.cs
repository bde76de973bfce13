// Stand-in for HelixToolkit.Wpf: maps the toolkit's XAML namespace onto this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
