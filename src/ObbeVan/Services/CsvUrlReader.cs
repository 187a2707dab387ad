using System.IO;

namespace ObbeVan.Services;

/// <summary>
/// Leest adressen uit een tekstbestand: één per regel, of met komma's, puntkomma's, tabs of | ertussen. Elk stuk gaat
/// door <see cref="WebFilter.NormalizeHost"/>.
/// </summary>
internal static class CsvUrlReader
{
    private static readonly char[] Separators = { ',', ';', '\t', '|' };

    /// <summary>De hostnamen in het bestand, in volgorde, zonder dubbelen. Leesfouten worden doorgegeven aan de aanroeper.</summary>
    public static List<string> Read(string path)
    {
        var addresses = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // ReadLines reads lazily, so read errors can also surface in the middle of the loop.
        foreach (var line in File.ReadLines(path))
        {
            // Consecutive separators give empty cells. They are still passed on, and a null result
            // from NormalizeHost drops them.
            foreach (var cell in line.Split(Separators))
            {
                var hostname = WebFilter.NormalizeHost(cell);
                // Duplicates are judged after normalization and ignoring case. The first
                // occurrence keeps its place.
                if (hostname != null && seen.Add(hostname))
                    addresses.Add(hostname);
            }
        }
        return addresses;
    }
}
