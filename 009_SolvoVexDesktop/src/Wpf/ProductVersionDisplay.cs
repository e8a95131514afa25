/*
 * Builds the version label from the assembly's three-part version plus "-net", e.g. 2.4.1-net.
 */
using System.Reflection;

namespace SolvoVex.Desktop.Wpf;

public static class ProductVersionDisplay
{
    public static string Text =>
        (typeof(ProductVersionDisplay).Assembly.GetName().Version?.ToString(3) ?? "1.6.0") + "-net";
}
