/*
 * Holds a fixed list of factory definitions, each pairing an identifier and display name with the
 * endpoint addresses known for that factory. The static Production instance supplies four such
 * entries, and other catalogs can be built from any list passed to the constructor.
 */
namespace EggTracker.Desktop.Core.Factories;

public sealed class FactoryCatalog(IReadOnlyList<FactoryDefinition> factories)
{
    /// <summary>
    /// Built once, with four factories; in every entry the https addresses come before the http
    /// ones for the same hosts.
    /// </summary>
    public static FactoryCatalog Production { get; } = new(
    [
        new FactoryDefinition(
            "soltavan",
            "Северная фабрика",
            [
                new Uri("https://10.1.6.50"),
                new Uri("https://10.1.6.200"),
                new Uri("http://10.1.6.50"),
                new Uri("http://10.1.6.200")
            ]),
        new FactoryDefinition(
            "lorrotro",
            "Южная фабрика",
            [
                new Uri("https://192.168.16.210"),
                new Uri("http://192.168.16.210")
            ]),
        new FactoryDefinition(
            "dalnenia",
            "Восточная фабрика",
            [
                new Uri("https://192.168.13.130"),
                new Uri("http://192.168.13.130")
            ]),
        new FactoryDefinition(
            "solmetia",
            "Западная фабрика",
            [
                new Uri("https://192.168.1.112"),
                new Uri("https://192.168.11.2"),
                new Uri("http://192.168.1.112"),
                new Uri("http://192.168.11.2")
            ])
    ]);

    /// <summary>
    /// Returns the list as given to the constructor, with no filtering, reordering or duplicate-id
    /// check here.
    /// </summary>
    public IReadOnlyList<FactoryDefinition> Factories { get; } = factories;
}

public sealed record FactoryDefinition(
    string Id,
    string DisplayName,
    IReadOnlyList<Uri> KnownEndpoints);
