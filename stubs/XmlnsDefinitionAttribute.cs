// Maps the stand-ins' XAML namespaces for the XAML compiler. Declared here, under the name the XAML compiler looks for,
// so that reading this assembly's attributes (EF Core does) never loads System.Xaml, which Linux test hosts lack.
namespace System.Windows.Markup;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class XmlnsDefinitionAttribute(string xmlNamespace, string clrNamespace) : Attribute
{
    public string XmlNamespace { get; } = xmlNamespace;

    public string ClrNamespace { get; } = clrNamespace;
}
