using System;
using System.Buffers.Binary;
using System.IO;
using BigGustave;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Shrinks PNGs to a bounded size, preserving aspect ratio, and can
    /// flatten transparency onto a solid colour.
    /// </summary>
    internal static class PngImageScaler
    {
        private static readonly byte[] pngSignature =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
        };

        /// <summary>
        /// Aspect-preserving output size for the given cap. A
        /// <paramref name="maxDimension"/> of <= 0 leaves the size unchanged.
        /// </summary>
        internal static (int Width, int Height) ComputeBoundedSize(int width, int height, int maxDimension)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be positive.");
            }

            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be positive.");
            }

            if (maxDimension <= 0)
            {
                // 0 means "no cap".
                return (width, height);
            }

            int longEdge = Math.Max(width, height);
            // Images already within the cap are never enlarged.
            if (longEdge <= maxDimension)
            {
                return (width, height);
            }

            int shortEdge = Math.Min(width, height);
            // Integer scaling keeps the aspect ratio, and the result is never below 1 so very thin
            // images keep a valid size. For example, 4000x1000 capped at 1024 gives 1000*1024/4000
            // = 256, so the output is 1024x256. The product shortEdge * maxDimension is taken in
            // int, so very large inputs could overflow before the division.
            int scaledShortEdge = Math.Max(1, (int)Math.Round((double)(shortEdge * maxDimension) / longEdge));
            // A square image takes the first branch, so both edges become maxDimension.
            return width >= height
                ? (maxDimension, scaledShortEdge)
                : (scaledShortEdge, maxDimension);
        }

        /// <summary>
        /// Writes a width/height-bounded copy of <paramref name="sourcePng"/>
        /// to <paramref name="destinationPng"/>. Images already within bounds
        /// and not flattened are copied without re-encoding.
        /// </summary>
        /// <returns>The written width and height, and the source width and height.</returns>
        internal static (int Width, int Height, int SourceWidth, int SourceHeight) WriteBounded(
            string sourcePng, 
            string destinationPng, 
            int maxDimension, 
            (byte Red, byte Green, byte Blue)? flattenOnto, 
            bool overwrite)
        {
            // Write beside the destination and move into place at the end.
            string tmpPath = destinationPng + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Png source = Open(sourcePng);
                (int width, int height) = ComputeBoundedSize(source.Width, source.Height, maxDimension);

                // Only an unchanged size with no flattening can reuse the source bytes. Flattening
                // always re-encodes, even when the size fits.
                if (width == source.Width && height == source.Height && !flattenOnto.HasValue)
                {
                    // overwrite is false because the temp name is fresh and unique, so an existing
                    // file here means something else owns that path.
                    File.Copy(sourcePng, tmpPath, false);
                }
                else
                {
                    PngBuilder builder = Resample(source, width, height, flattenOnto);
                    // CreateNew fails rather than truncating a file that already sits at the temp
                    // path.
                    using (FileStream output = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write))
                    {
                        builder.Save(output);
                    }
                }

                // The destination is replaced only after the full output has been written. A
                // failure earlier leaves the old destination unchanged, and the catch below
                // deletes the partial temp file.
                File.Move(tmpPath, destinationPng, overwrite);
                return (width, height, source.Width, source.Height);
            }
            catch
            {
                // This cleanup swallows its own errors, so the rethrow always reports the original
                // exception.
                TryDelete(tmpPath);
                throw;
            }
        }

        /// <summary>
        /// Width/height-bounded PNG bytes, returned as the file's own bytes when
        /// the source already fits and needs no flattening.
        /// </summary>
        internal static (byte[] Bytes, int Width, int Height) EncodeBounded(
            string sourcePng,
            int maxDimension,
            (byte Red, byte Green, byte Blue)? flattenOnto)
        {
            Png source = Open(sourcePng);
            (int width, int height) = ComputeBoundedSize(source.Width, source.Height, maxDimension);

            if (width == source.Width && height == source.Height && !flattenOnto.HasValue)
            {
                return (File.ReadAllBytes(sourcePng), width, height);
            }

            PngBuilder builder = Resample(source, width, height, flattenOnto);
            using (MemoryStream buffer = new MemoryStream())
            {
                builder.Save(buffer);
                return (buffer.ToArray(), width, height);
            }
        }

        /// <summary>
        /// Image size from a PNG's IHDR without decoding pixel data — a fixed
        /// 24-byte read. Throws if the file is not a complete PNG header.
        /// </summary>
        internal static (int Width, int Height) ReadSize(string pngPath)
        {
            // Signature (8) + IHDR length and type (8) + width and height (8).
            byte[] header = new byte[24];
            using (FileStream stream = File.OpenRead(pngPath))
            {
                int total = 0;
                while (total < header.Length)
                {
                    int read = stream.Read(header, total, header.Length - total);
                    if (read == 0)
                    {
                        break;
                    }

                    total += read;
                }

                if (total < header.Length)
                {
                    throw new InvalidDataException($"'{pngPath}' is too short to be a PNG.");
                }
            }

            // Bytes 8-11 hold the IHDR chunk length and are not checked. Only the signature and
            // the chunk type are verified.
            if (!header.AsSpan(0, 8).SequenceEqual(pngSignature) ||
                header[12] != 'I' ||
                header[13] != 'H' ||
                header[14] != 'D' ||
                header[15] != 'R')
            {
                throw new InvalidDataException($"'{pngPath}' is not a PNG file.");
            }

            // The first chunk must be IHDR, so width and height sit at fixed offsets.
            int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16, 4));
            int height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20, 4));
            // PNG stores width and height as 32-bit big-endian values. Values with the top bit set
            // read as negative here and are rejected together with zero.
            if (width <= 0 || height <= 0)
            {
                throw new InvalidDataException($"'{pngPath}' has an invalid size ({width}x{height}).");
            }

            return (width, height);
        }

        private static Png Open(string path)
        {
            // The stream is disposed once Png.Open returns, so the returned Png must not need the
            // stream afterwards.
            using (FileStream stream = File.OpenRead(path))
            {
                return Png.Open(stream);
            }
        }

        private static PngBuilder Resample(Png png, int width, int height, (byte R, byte G, byte B)? flattenOnto)
        {
            int sourceWidth = png.Width;
            int sourceHeight = png.Height;
            // The output is always built with an alpha channel, even when flattening makes every
            // pixel opaque.
            PngBuilder output = PngBuilder.Create(width, height, true);

            // Per output pixel while its source rows stream past: partial
            // samples weighted by alpha, and how many samples contributed.
            double[] accumulators = new double[width * 4];
            int[] counts = new int[width];

            // A finished output row is emitted as soon as the rows beyond it
            // are complete, so memory stays O(width) regardless of source
            // height. When upscaling, output rows with no source row are
            // left unset.
            void FlushRow(int row)
            {
                for (int x = 0; x < width; x++)
                {
                    int count = counts[x];
                    if (count == 0)
                    {
                        continue;
                    }

                    int index = x * 4;
                    // fraction is the summed coverage, so it can be at most count. For example,
                    // two samples at alpha 255 and 0 give fraction 1 with count 2.
                    double fraction = accumulators[index + 3] / 255d;
                    if (flattenOnto.HasValue)
                    {
                        // The uncovered part of each sample stands in for the
                        // target colour, so relative weights are unchanged.
                        (byte r, byte g, byte b) = flattenOnto.Value;
                        // covered is the uncovered weight filled with the flatten colour. In the
                        // example above, covered = 2 - 1 = 1, so the result is half the opaque
                        // sample and half the target colour.
                        double covered = count - fraction;
                        output.SetPixel(
                            new Pixel(
                                ToByte((accumulators[index + 2] + r * covered) / count),
                                ToByte((accumulators[index + 1] + g * covered) / count),
                                ToByte((accumulators[index] + b * covered) / count),
                                255,
                                false),
                            x, row);
                    }
                    else if (fraction > 0)
                    {
                        // Colour is un-premultiplied by the total coverage, while alpha is the
                        // plain mean. If every sample is fully transparent, the pixel is left
                        // unset.
                        output.SetPixel(
                            new Pixel(
                                ToByte(accumulators[index + 2] / fraction),
                                ToByte(accumulators[index + 1] / fraction),
                                ToByte(accumulators[index] / fraction),
                                ToByte(accumulators[index + 3] / count),
                                false),
                            x, row);
                    }

                    // The column is reset so the next output row starts from zero.
                    accumulators[index] = accumulators[index + 1] = accumulators[index + 2] = accumulators[index + 3] = 0;
                    counts[x] = 0;
                }
            }

            int currentRow = -1;
            for (int sourceY = 0; sourceY < sourceHeight; sourceY++)
            {
                // Nearest-bucket mapping done in long so sourceY * height cannot overflow. For
                // example, 1000 source rows into 256 puts rows 0-3 in output row 0. Source rows
                // map in ascending order, so each output row finishes before the next one begins.
                int outputY = Math.Min(height - 1, (int)((long)sourceY * height / sourceHeight));
                if (outputY != currentRow)
                {
                    if (currentRow >= 0)
                    {
                        FlushRow(currentRow);
                    }

                    currentRow = outputY;
                }

                for (int sourceX = 0; sourceX < sourceWidth; sourceX++)
                {
                    // Columns use the same bucketing as rows. Math.Min guards the last column
                    // against rounding past the edge.
                    int outputX = Math.Min(width - 1, (int)((long)sourceX * width / sourceWidth));
                    Pixel pixel = png.GetPixel(sourceX, sourceY);

                    // Premultiply by alpha; the straight average would
                    // sample transparent interiors darkly.
                    double alpha = pixel.A / 255d;
                    int index = outputX * 4;
                    accumulators[index] += pixel.B * alpha;
                    accumulators[index + 1] += pixel.G * alpha;
                    accumulators[index + 2] += pixel.R * alpha;
                    accumulators[index + 3] += pixel.A;
                    counts[outputX]++;
                }
            }

            // The last row has no later row to trigger its flush. currentRow stays -1 only when
            // the source has no rows.
            if (currentRow >= 0)
            {
                FlushRow(currentRow);
            }

            return output;
        }

        private static byte ToByte(double value)
        {
            // Rounding can push a value slightly past 255, so it is clamped before the byte cast.
            return (byte)Math.Clamp(Math.Round(value), 0, 255);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Best effort; the caller is already reporting its real error.
            }
        }
    }
}
