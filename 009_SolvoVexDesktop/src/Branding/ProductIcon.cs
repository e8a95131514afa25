using System.Drawing;

namespace SolvoVex.Branding;

/// <summary>The product's 32-pixel window icon, embedded in the assembly.</summary>
internal static class ProductIcon
{
    public static Icon Shared { get; } = new(
        typeof(ProductIcon).Assembly.GetManifestResourceStream("SolvoVex.Branding.ProductIcon.ico")
        ?? throw new InvalidOperationException("The product icon is missing."));
}
