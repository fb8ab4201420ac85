/*
 * Reads an HTTP body into memory under a size cap. It rejects the body at once when the declared
 * length exceeds the cap, and otherwise counts bytes as they stream in.
 */
using System.Net.Http.Headers;

namespace DordeLix.Core;

public static class Network
{
    public static async Task<byte[]> ReadBounded(HttpContent content, int maxBytes, CancellationToken ct)
    {
        if (content.Headers.ContentLength > maxBytes) throw new InvalidDataException("Response is larger than expected.");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before each write, so a body of exactly maxBytes passes and one byte
            // more fails, even when no length was declared.
            if (output.Length + read > maxBytes) throw new InvalidDataException("Response is larger than expected.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
