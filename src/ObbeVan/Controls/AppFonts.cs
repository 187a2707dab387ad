/*
 * Provides the app's UI fonts: two Inter weights are read from embedded resources into private
 * font collections and also registered with GDI, and Create and CreateMedium hand out pixel-sized
 * fonts from them. If a face cannot be loaded, Face falls back to a named Segoe UI face and then
 * to the generic sans serif family. The font bytes stay pinned in static fields for the rest of
 * the process.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using FontStyle = System.Drawing.FontStyle;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using PrivateFontCollection = System.Drawing.Text.PrivateFontCollection;

namespace ObbeVan.Controls;

internal static class AppFonts
{
    /// <summary>
    /// The collections must be declared above Regular and Medium: static initializers run in
    /// textual order, so Load would otherwise receive a null collection, and its catch would
    /// quietly turn that into the fallback fonts.
    /// </summary>
    private static readonly PrivateFontCollection RegularCollection = new();
    private static readonly PrivateFontCollection MediumCollection = new();
    /// <summary>
    /// Null here means the resource was missing or loading threw.
    /// </summary>
    private static readonly FontFamily? Regular = Load(RegularCollection, "ObbeVan.Fonts.InterRegular.ttf", medium: false);
    private static readonly FontFamily? Medium = Load(MediumCollection, "ObbeVan.Fonts.InterMedium.ttf", medium: true);
    // GDI+ may read an added collection later, so the font bytes must stay alive for the whole process.
    private static byte[]? _regularBytes, _mediumBytes;
    private static GCHandle _regularPin, _mediumPin;

    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr font, uint length, IntPtr reserved, ref uint fonts);

    public static Font Create(float pixelSize) => Face(Regular, pixelSize, boldFallback: false);

    /// <summary>The heavier weight, used sparingly, for headwords and figures.</summary>
    public static Font CreateMedium(float pixelSize) => Face(Medium ?? Regular, pixelSize, Medium is null);

    /// <summary>
    /// With no loaded family, boldFallback chooses Segoe UI Semibold, so the medium weight still
    /// looks heavier than the regular one.
    /// </summary>
    private static Font Face(FontFamily? family, float pixelSize, bool boldFallback)
    {
        if (family is not null)
            return new Font(family, pixelSize, FontStyle.Regular, GraphicsUnit.Pixel);
        try
        {
            return new Font(boldFallback ? "Segoe UI Semibold" : "Segoe UI", pixelSize, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        catch (ArgumentException)
        {
            // Used only when building the named face throws ArgumentException.
            return new Font(FontFamily.GenericSansSerif, pixelSize, FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Returns the first family of the collection, or null on a missing resource or any exception.
    /// </summary>
    private static FontFamily? Load(PrivateFontCollection collection, string resourceName, bool medium)
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null) return null;

            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // Both registrations get a raw address, so the array must not move. This class never
            // frees the handle.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            collection.AddMemoryFont(pin.AddrOfPinnedObject(), bytes.Length);
            uint loaded = 0;
            AddFontMemResourceEx(pin.AddrOfPinnedObject(), (uint)bytes.Length, IntPtr.Zero, ref loaded);
            // The medium flag decides which pair of static fields keeps the bytes and the handle.
            if (medium) { _mediumBytes = bytes; _mediumPin = pin; }
            else { _regularBytes = bytes; _regularPin = pin; }

            return collection.Families.Length > 0 ? collection.Families[0] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
