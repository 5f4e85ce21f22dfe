using System;
using System.Buffers.Binary;
using System.IO;
using BigGustave;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Bounded resampling for captured PNGs, used when a model capture is *sent to an
/// agent*. Window and graph captures are already resolution-capped inside Dynamo,
/// but <c>node capture</c> returns the node element at its <em>authored</em> size
/// plus padding, so an unusually large node yields a PNG far beyond what the model
/// forwards. Scaling happens <em>before</em> the image is encoded or persisted,
/// so the saved file and the inline payload always agree.
///
/// BigGustave only decodes and encodes, so the bounding below is hand-rolled over
/// decoded pixels.
/// </summary>
internal static class PngImageScaler
{
    /// <summary>
    /// The PNG magic number: fixed by the format, identical for every file.
    /// </summary>
    private static readonly byte[] pngSignature =
        { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Computes target dimensions that fit inside a square of <paramref name="maxDimension"/>.
    /// The longest side is scaled down to the bound while the aspect ratio is preserved:
    /// <c>320x14000</c> becomes <c>round(320 × max / 14000) x max</c> rather than something
    /// squashed to a square. Images already within the bound are returned unchanged so we
    /// never upscale, and <paramref name="maxDimension"/> &lt;= 0 means "unlimited".
    /// </summary>
    internal static (int width, int height) ComputeBoundedSize(int width, int height, int maxDimension)
    {
        // Both sides must be at least 1, since the long side is used as a divisor below.
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be positive.");

        if (maxDimension <= 0) return (width, height);

        var longSide = Math.Max(width, height);
        // Images already within the bound are returned as they are, so nothing is ever upscaled.
        if (longSide <= maxDimension) return (width, height);

        var shortSide = Math.Min(width, height);
        // With a bound of 2048, 320x14000 gives 320 × 2048 / 14000 = 46.8, which rounds to 47, so
        // the result is 47x2048. The floor of 1 stops a very thin image, such as 1x5000 bounded to
        // 100, from collapsing to zero pixels.
        var scaledShort = Math.Max(1, (int)Math.Round((double)(shortSide * maxDimension) / longSide));

        return width >= height ? (maxDimension, scaledShort) : (scaledShort, maxDimension);
    }

    /// <summary>
    /// Writes a downscaled copy of <paramref name="sourcePng"/> to
    /// <paramref name="destinationPng"/>, bounded to <paramref name="maxDimension"/>.
    /// </summary>
    /// <remarks>
    /// When the image already fits and no flattening is requested, the file is copied
    /// byte-for-byte rather than re-encoded, preserving the capture pipeline's exact
    /// output for the common case.
    ///
    /// The result is written to a sibling temp file and moved into place only once it
    /// is complete, so a failed or cancelled scale can neither overwrite existing image
    /// history nor leave a truncated PNG behind. <paramref name="overwrite"/> controls
    /// whether an existing destination may be replaced, for the same reason.
    /// </remarks>
    internal static (int width, int height, int originalWidth, int originalHeight) WriteBounded(
        string sourcePng,
        string destinationPng,
        int maxDimension,
        (byte r, byte g, byte b)? flattenOnto,
        bool overwrite)
    {
        // The temp file sits beside the destination and carries a fresh GUID, so concurrent
        // writers never share one and the final move stays in the same directory.
        var tempPath = destinationPng + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var png = Open(sourcePng);
            var (width, height) = ComputeBoundedSize(png.Width, png.Height, maxDimension);

            if (width == png.Width && height == png.Height && flattenOnto is null)
            {
                // The temp name is new, so an existing file there means a collision and throws
                // instead of being overwritten. CreateNew below follows the same rule.
                File.Copy(sourcePng, tempPath, overwrite: false);
            }
            else
            {
                var builder = Resample(png, width, height, flattenOnto);
                using var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write);
                builder.Save(stream);
            }

            // With overwrite false, an existing destination throws here. The catch then removes
            // the temp file and leaves the destination untouched.
            File.Move(tempPath, destinationPng, overwrite);
            return (width, height, png.Width, png.Height);
        }
        catch
        {
            // This runs even when the temp file was never created. TryDelete checks first and
            // swallows its own errors, so the original exception is the one rethrown.
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Encodes a downscaled image to an in-memory PNG, for callers that must return
    /// the payload inline (such as MCP tool results) but still expect the bounded size.
    /// </summary>
    internal static (byte[] png, int width, int height) EncodeBounded(
        string sourcePng, int maxDimension, (byte r, byte g, byte b)? flattenOnto)
    {
        var decoded = Open(sourcePng);
        var (width, height) = ComputeBoundedSize(decoded.Width, decoded.Height, maxDimension);

        if (width == decoded.Width && height == decoded.Height && flattenOnto is null)
            return (File.ReadAllBytes(sourcePng), width, height);

        var builder = Resample(decoded, width, height, flattenOnto);
        using var buffer = new MemoryStream();
        builder.Save(buffer);
        return (buffer.ToArray(), width, height);
    }

    /// <summary>
    /// Reads just the 24-byte PNG header rather than decoding the whole pixel stream.
    /// </summary>
    internal static (int width, int height) ReadSize(string pngPath)
    {
        // IHDR must be the first chunk, so width and height always sit at offsets 16 and 20.
        var header = new byte[24]; // 8 signature + 4 length + 4 type + 4 width + 4 height
        int filled;
        using (var stream = File.OpenRead(pngPath))
        {
            filled = 0;
            // Stream.Read may return fewer bytes than requested, so reading loops until the header
            // is full or the file ends.
            while (filled < header.Length)
            {
                int read = stream.Read(header, filled, header.Length - filled);
                if (read == 0) break;
                filled += read;
            }
        }

        if (filled < header.Length)
            throw new InvalidDataException($"'{pngPath}' is too short to be a PNG.");
        if (!header.AsSpan(0, pngSignature.Length).SequenceEqual(pngSignature)
            || header[12] != (byte)'I' || header[13] != (byte)'H' || header[14] != (byte)'D' || header[15] != (byte)'R')
        {
            throw new InvalidDataException($"'{pngPath}' is not a PNG file.");
        }

        // PNG stores these values big-endian. A value above int.MaxValue reads as negative and is
        // rejected below.
        var width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20, 4));
        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"'{pngPath}' has an invalid size ({width}x{height}).");
        return (width, height);
    }

    private static Png Open(string path)
    {
        using var stream = File.OpenRead(path);
        return Png.Open(stream);
    }

    /// <summary>
    /// Box-filter (area-average) resampling, with premultiplied alpha so that
    /// transparent texels cannot bleed into their opaque neighbours. This matters
    /// here because node captures have transparent padding, and that padding is a
    /// large area.
    /// </summary>
    private static PngBuilder Resample(
        Png png, int width, int height, (byte r, byte g, byte b)? flattenOnto)
    {
        var srcWidth = png.Width;
        var srcHeight = png.Height;
        // The output always has an alpha channel. When flattening, every pixel is written with
        // alpha 255.
        var output = PngBuilder.Create(width, height, hasAlphaChannel: true);

        // Each output column gets four sums in B, G, R, A order, and they are reused for every
        // output row.
        var accumulators = new double[width * 4];
        var counts = new int[width];

        void FlushRow(int row)
        {
            for (int x = 0; x < width; x++)
            {
                var samples = counts[x];
                if (samples == 0) continue;

                int o = x * 4;
                // Coverage counts fully opaque samples: four samples with alpha 255, 255, 0 and 0
                // give a coverage of 2.
                var coverage = accumulators[o + 3] / 255.0; // summed source alpha over the cell

                byte r, g, b;
                if (flattenOnto is { } backdrop)
                {
                    // Premultiplied samples contribute zero colour where transparent, so the
                    // backdrop's share is recovered from the alpha we also accumulated.
                    var missingCoverage = samples - coverage;
                    // Take 4 samples, two opaque with red 200 and two transparent, over a backdrop
                    // red of 100: (400 + 100 × 2) / 4 = 150.
                    r = ToByte((accumulators[o + 2] + backdrop.r * missingCoverage) / samples);
                    g = ToByte((accumulators[o + 1] + backdrop.g * missingCoverage) / samples);
                    b = ToByte((accumulators[o + 0] + backdrop.b * missingCoverage) / samples);
                    output.SetPixel(new Pixel(r, g, b, 255, false), x, row);
                }
                else if (coverage > 0)
                {
                    // Un-premultiply so semi-transparent edges keep their own colour.
                    r = ToByte(accumulators[o + 2] / coverage);
                    g = ToByte(accumulators[o + 1] / coverage);
                    b = ToByte(accumulators[o + 0] / coverage);
                    // Take 4 samples, one opaque with red 200 and three transparent: red stays 200
                    // / 1 = 200, and alpha becomes 255 / 4 = 63.75, which rounds to 64.
                    var a = ToByte(accumulators[o + 3] / samples);
                    output.SetPixel(new Pixel(r, g, b, a, false), x, row);
                }
                // else: every sample was transparent, and the builder's default 0 is already this.

                accumulators[o + 0] = accumulators[o + 1] = accumulators[o + 2] = accumulators[o + 3] = 0;
                counts[x] = 0;
            }
        }

        // Resample in one pass over the source rows, accumulating one output row at a time.
        var flushedRow = -1;
        for (int y = 0; y < srcHeight; y++)
        {
            // Source row y maps to floor(y × height / srcHeight), and long keeps the product from
            // overflowing. With 14000 rows bounded to 2048, source rows 0 to 6 land in output row
            // 0. Rows never decrease, so each output row is flushed exactly once.
            var row = Math.Min(height - 1, (int)(((long)y * height) / srcHeight));
            if (row != flushedRow)
            {
                if (flushedRow >= 0) FlushRow(flushedRow);
                flushedRow = row;
            }

            for (int x = 0; x < srcWidth; x++)
            {
                var column = Math.Min(width - 1, (int)(((long)x * width) / srcWidth));
                var pixel = png.GetPixel(x, y);
                // Colours are premultiplied by alpha here, so transparent pixels add nothing to
                // the colour sums.
                var alpha = pixel.A / 255.0;

                int o = column * 4;
                accumulators[o + 0] += pixel.B * alpha;
                accumulators[o + 1] += pixel.G * alpha;
                accumulators[o + 2] += pixel.R * alpha;
                accumulators[o + 3] += pixel.A;
                counts[column]++;
            }
        }

        // The last output row has no following change of row to trigger its flush.
        if (flushedRow >= 0) FlushRow(flushedRow);
        return output;
    }

    /// <summary>
    /// Clamping guards against rounding drift just outside 0 to 255.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* best-effort cleanup of a temp file */ }
    }
}
