/*
 * Holds each model as a Base64 string of Brotli-compressed text, keyed by name, and TryOpen
 * decodes and decompresses a match into a new readable stream.
 */
using System;
using System.Collections.Generic;

namespace Alritix.Models;

internal static partial class CompiledBlockbenchModels
{
    private static readonly IReadOnlyDictionary<string, string> Payloads;

    internal static IEnumerable<string> Names => Payloads.Keys;

    internal static int Count => Payloads.Count;

    internal static bool TryOpen(string filename, out System.IO.Stream stream)
    {
        var key = filename.Replace('\\', '/');
        // A lookup by the full path comes first, then by the bare file name, so "a\b.json" tries
        // "a/b.json" and then "b.json".
        if (!Payloads.TryGetValue(key, out var payload) &&
            !Payloads.TryGetValue(System.IO.Path.GetFileName(key), out payload))
        {
            stream = null!;
            return false;
        }

        using var encoded = new System.IO.MemoryStream(Convert.FromBase64String(payload), writable: false);
        using var brotli = new System.IO.Compression.BrotliStream(encoded, System.IO.Compression.CompressionMode.Decompress);
        // The caller owns and must dispose this stream, while the two decoding streams are
        // disposed here.
        var json = new System.IO.MemoryStream();
        brotli.CopyTo(json);
        // Rewinds so the caller reads from the start.
        json.Position = 0;
        stream = json;
        return true;
    }
}
