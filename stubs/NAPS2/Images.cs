// Stand-in for the image part of the NAPS2 SDK (NAPS2.Images, NAPS2.Images.Gdi), which is not served as
// a package here. A scanned page is held as 8-bit grey or RGB pixels; ImageExtensions.Save writes it as
// a real PNG, JPEG (through the JpegLibrary package), TIFF or BMP file with its resolution.
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using JpegLibrary;

namespace NAPS2.Images
{
    public enum BitDepth
    {
        Color,
        Grayscale,
        BlackAndWhite,
    }

    public enum ImageFileFormat
    {
        Unknown,
        Bmp,
        Jpeg,
        Png,
        Tiff,
    }

    /// <summary>
    /// Has no members in this stub, while the NAPS2 class carries save settings such as JPEG
    /// quality. Save accepts it here but never reads it.
    /// </summary>
    public sealed class ImageSaveOptions
    {
    }

    /// <summary>
    /// Empty here, whereas the NAPS2 ImageContext is the abstract class through which images are
    /// loaded, created and rendered. In this stub that work is done only by
    /// ProcessedImage.CreateBlank and ImageWriters.
    /// </summary>
    public abstract class ImageContext
    {
    }

    public sealed record PageSize(double WidthInches, double HeightInches)
    {
        public static PageSize A4 { get; } = new(210 / 25.4, 297 / 25.4);
        public static PageSize A5 { get; } = new(148 / 25.4, 210 / 25.4);
        public static PageSize Letter { get; } = new(8.5, 11);
        public static PageSize Legal { get; } = new(8.5, 14);
    }

    /// <summary>
    /// The NAPS2 class wraps a platform image plus its pending transforms, but this stub keeps raw
    /// pixels. Grayscale and BlackAndWhite use one byte per pixel and Color uses three (R, G, B),
    /// stored row by row with no padding, so Pixels.Length is Width × Height × Channels.
    /// </summary>
    public sealed class ProcessedImage : IDisposable
    {
        private ProcessedImage(int width, int height, int dpi, BitDepth bitDepth, byte[] pixels)
        {
            Width = width;
            Height = height;
            Dpi = dpi;
            BitDepth = bitDepth;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public int Dpi { get; }
        public BitDepth BitDepth { get; }
        public int Channels => BitDepth == BitDepth.Color ? 3 : 1;
        internal byte[] Pixels { get; private set; }

        internal static ProcessedImage CreateBlank(ImageContext context, PageSize size, int dpi, BitDepth bitDepth)
        {
            var width = (int)Math.Round(size.WidthInches * dpi);
            var height = (int)Math.Round(size.HeightInches * dpi);
            var pixels = new byte[width * height * (bitDepth == BitDepth.Color ? 3 : 1)];
            Array.Fill(pixels, (byte)0xFF);
            return new ProcessedImage(width, height, dpi, bitDepth, pixels);
        }

        public void Dispose() => Pixels = [];
    }

    public static class ImageExtensions
    {
        /// <summary>
        /// This stub writes through ImageWriters rather than the NAPS2 image codecs. When no format
        /// is given, an empty extension or any extension other than the four listed throws
        /// ArgumentException.
        /// </summary>
        public static void Save(this ProcessedImage image, string path, ImageFileFormat fileFormat = ImageFileFormat.Unknown, ImageSaveOptions? options = null)
        {
            if (image.Pixels.Length == 0) throw new ObjectDisposedException(nameof(ProcessedImage));
            var format = fileFormat != ImageFileFormat.Unknown ? fileFormat : Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => ImageFileFormat.Png,
                ".jpg" or ".jpeg" => ImageFileFormat.Jpeg,
                ".tif" or ".tiff" => ImageFileFormat.Tiff,
                ".bmp" => ImageFileFormat.Bmp,
                _ => throw new ArgumentException("Unbekanntes Bildformat: " + path)
            };

            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            switch (format)
            {
                case ImageFileFormat.Png: ImageWriters.WritePng(image, stream); break;
                case ImageFileFormat.Jpeg: ImageWriters.WriteJpeg(image, stream); break;
                case ImageFileFormat.Tiff: ImageWriters.WriteTiff(image, stream); break;
                default: ImageWriters.WriteBmp(image, stream); break;
            }
        }
    }

    internal static class ImageWriters
    {
        public static void WritePng(ProcessedImage image, Stream stream)
        {
            var bilevel = image.BitDepth == BitDepth.BlackAndWhite;
            var rowBytes = bilevel ? (image.Width + 7) / 8 : image.Width * image.Channels;
            stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
            header[8] = (byte)(bilevel ? 1 : 8);
            header[9] = (byte)(image.Channels == 3 ? 2 : 0);
            WriteChunk(stream, "IHDR", header);

            var density = new byte[9];
            var pixelsPerMetre = (int)Math.Round(image.Dpi / 0.0254);
            BinaryPrimitives.WriteInt32BigEndian(density, pixelsPerMetre);
            BinaryPrimitives.WriteInt32BigEndian(density.AsSpan(4), pixelsPerMetre);
            density[8] = 1;
            WriteChunk(stream, "pHYs", density);

            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[rowBytes + 1];
                for (var y = 0; y < image.Height; y++)
                {
                    Array.Clear(row);
                    if (bilevel)
                    {
                        for (var x = 0; x < image.Width; x++)
                        {
                            if (image.Pixels[(y * image.Width) + x] >= 128) row[1 + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                        }
                    }
                    else
                    {
                        Buffer.BlockCopy(image.Pixels, y * rowBytes, row, 1, rowBytes);
                    }

                    zlib.Write(row);
                }
            }

            WriteChunk(stream, "IDAT", compressed.ToArray());
            WriteChunk(stream, "IEND", []);
        }

        public static void WriteBmp(ProcessedImage image, Stream stream)
        {
            var grey = image.Channels == 1;
            var stride = ((image.Width * image.Channels) + 3) & ~3;
            var paletteSize = grey ? 256 * 4 : 0;
            var offset = 14 + 40 + paletteSize;
            using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(offset + (stride * image.Height));
            writer.Write(0);
            writer.Write(offset);
            writer.Write(40);
            writer.Write(image.Width);
            writer.Write(image.Height);
            writer.Write((short)1);
            writer.Write((short)(image.Channels * 8));
            writer.Write(0);
            writer.Write(stride * image.Height);
            writer.Write((int)Math.Round(image.Dpi / 0.0254));
            writer.Write((int)Math.Round(image.Dpi / 0.0254));
            writer.Write(grey ? 256 : 0);
            writer.Write(0);
            for (var index = 0; index < (grey ? 256 : 0); index++) writer.Write((uint)(index * 0x010101));

            var row = new byte[stride];
            for (var y = image.Height - 1; y >= 0; y--)
            {
                var source = y * image.Width * image.Channels;
                for (var x = 0; x < image.Width * image.Channels; x += image.Channels)
                {
                    if (grey)
                    {
                        row[x] = image.Pixels[source + x];
                        continue;
                    }

                    row[x] = image.Pixels[source + x + 2];
                    row[x + 1] = image.Pixels[source + x + 1];
                    row[x + 2] = image.Pixels[source + x];
                }

                writer.Write(row);
            }
        }

        public static void WriteTiff(ProcessedImage image, Stream stream)
        {
            // Little-endian baseline TIFF: one uncompressed strip, resolution in dots per inch.
            const int entries = 12;
            var ifdOffset = 8;
            var extraOffset = ifdOffset + 2 + (entries * 12) + 4;
            var bitsOffset = extraOffset;
            var resolutionOffset = bitsOffset + 8;
            var dataOffset = resolutionOffset + 16;
            using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            writer.Write((byte)'I');
            writer.Write((byte)'I');
            writer.Write((short)42);
            writer.Write(ifdOffset);
            writer.Write((short)entries);

            void Entry(ushort tag, ushort type, int count, int value)
            {
                writer.Write(tag);
                writer.Write(type);
                writer.Write(count);
                if (type == 3 && count == 1) { writer.Write((ushort)value); writer.Write((ushort)0); }
                else writer.Write(value);
            }

            var rgb = image.Channels == 3;
            Entry(256, 4, 1, image.Width);
            Entry(257, 4, 1, image.Height);
            Entry(258, 3, image.Channels, rgb ? bitsOffset : 8);
            Entry(259, 3, 1, 1);
            Entry(262, 3, 1, rgb ? 2 : 1);
            Entry(273, 4, 1, dataOffset);
            Entry(277, 3, 1, image.Channels);
            Entry(278, 4, 1, image.Height);
            Entry(279, 4, 1, image.Pixels.Length);
            Entry(282, 5, 1, resolutionOffset);
            Entry(283, 5, 1, resolutionOffset + 8);
            Entry(296, 3, 1, 2);
            writer.Write(0);
            writer.Write((ushort)8);
            writer.Write((ushort)8);
            writer.Write((ushort)8);
            writer.Write((ushort)0);
            writer.Write(image.Dpi);
            writer.Write(1);
            writer.Write(image.Dpi);
            writer.Write(1);
            writer.Write(image.Pixels);
        }

        public static void WriteJpeg(ProcessedImage image, Stream stream)
        {
            var encoder = new JpegEncoder();
            // Quality is fixed at 90 here because the stub's ImageSaveOptions carries no quality
            // setting to apply.
            encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetLuminanceTable(JpegElementPrecision.Precision8Bit, 0), 90));
            encoder.SetHuffmanTable(true, 0, JpegStandardHuffmanEncodingTable.GetLuminanceDCTable());
            encoder.SetHuffmanTable(false, 0, JpegStandardHuffmanEncodingTable.GetLuminanceACTable());
            encoder.AddComponent(1, 0, 0, 0, 1, 1);
            if (image.Channels == 3)
            {
                encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetChrominanceTable(JpegElementPrecision.Precision8Bit, 1), 90));
                encoder.SetHuffmanTable(true, 1, JpegStandardHuffmanEncodingTable.GetChrominanceDCTable());
                encoder.SetHuffmanTable(false, 1, JpegStandardHuffmanEncodingTable.GetChrominanceACTable());
                encoder.AddComponent(2, 1, 1, 1, 1, 1);
                encoder.AddComponent(3, 1, 1, 1, 1, 1);
            }

            encoder.SetInputReader(new PixelBlockReader(image));
            var output = new ArrayBufferWriter<byte>();
            encoder.SetOutput(output);
            encoder.Encode();

            // JFIF header after the start-of-image marker, so readers know the resolution.
            var dpi = (ushort)Math.Clamp(image.Dpi, 1, ushort.MaxValue);
            stream.Write(output.WrittenSpan[..2]);
            stream.Write([0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0x01, 0x01, 0x01,
                (byte)(dpi >> 8), (byte)dpi, (byte)(dpi >> 8), (byte)dpi, 0x00, 0x00]);
            stream.Write(output.WrittenSpan[2..]);
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            stream.Write(number);
            var chunk = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            stream.Write(chunk);
            BinaryPrimitives.WriteUInt32BigEndian(number, System.IO.Hashing.Crc32.HashToUInt32(chunk));
            stream.Write(number);
        }

        private sealed class PixelBlockReader(ProcessedImage image) : JpegBlockInputReader
        {
            public override int Width => image.Width;
            public override int Height => image.Height;

            public override void ReadBlock(ref short block, int componentIndex, int x, int y)
            {
                for (var row = 0; row < 8; row++)
                {
                    for (var column = 0; column < 8; column++)
                    {
                        var px = Math.Min(x + column, image.Width - 1);
                        var py = Math.Min(y + row, image.Height - 1);
                        var index = ((py * image.Width) + px) * image.Channels;
                        double value = image.Channels == 1 ? image.Pixels[index] : YCbCr(image.Pixels[index], image.Pixels[index + 1], image.Pixels[index + 2], componentIndex);
                        Unsafe.Add(ref block, (row * 8) + column) = (short)Math.Clamp(Math.Round(value), 0, 255);
                    }
                }
            }

            private static double YCbCr(byte r, byte g, byte b, int component) => component switch
            {
                0 => (0.299 * r) + (0.587 * g) + (0.114 * b),
                1 => 128 - (0.168736 * r) - (0.331264 * g) + (0.5 * b),
                _ => 128 + (0.5 * r) - (0.418688 * g) - (0.081312 * b)
            };
        }
    }
}

namespace NAPS2.Images.Gdi
{
    /// <summary>
    /// Empty in this stub, whereas the NAPS2 GdiImageContext implements ImageContext on
    /// System.Drawing. Nothing here calls GDI+.
    /// </summary>
    public sealed class GdiImageContext : ImageContext
    {
    }
}
