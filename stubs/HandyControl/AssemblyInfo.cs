/*
 * Stand-in for the HandyControl package: the XAML namespace the installer's and the Shell's XAML
 * import as hc:, and the theme location of the controls' default styles (Themes/Generic.xaml).
 */
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Data")]
