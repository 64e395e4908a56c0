/*
 * Writes byte arrays into a zip archive as compressed entries, and opens entries for reading by
 * name. Lookup tries the exact name first and then a case-insensitive match. Open wraps the
 * entry's stream in a ZipReadStream sized to the entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RightAngle;

public static class ZipArchiveExtensions
{
	public static void AddEntry(this ZipArchive zar, string name, byte[] data)
	{
        var zar_entry = zar.CreateEntry(name, CompressionLevel.Optimal);
        // Disposing the entry stream finishes the entry; the archive must be in Create or Update
        // mode.
        using (var stream = zar_entry.Open())
            stream.Write(data, 0, data.Length);
    }

	public static Stream Open(this ZipArchive zar, string name)
	{
        var entry = zar.OpenArchiveEntry(name);
        // Returns null when no entry matches the name in any letter case.
        if (entry == null)
            return null;
        // Passes the entry's uncompressed length along with its stream.
        return new ZipReadStream(entry.Open(), entry.Length);
    }

	public static ZipArchiveEntry OpenArchiveEntry(this ZipArchive zar, string name)
	{
		var entry = zar.GetEntry(name);
		if (entry == null)
		{
			// Falls back to the first entry, in archive order, whose full name matches ignoring
			// case.
			entry = zar.Entries.FirstOrDefault(a => a.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
		}
		return entry;
	}
}
