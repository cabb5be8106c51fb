using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace EasyImages.Example
{
    /// <summary>
    /// Runs one job of ImageManipulator on picture files; see README.md for the commands.
    /// </summary>
    static class Program
    {
        static Bitmap Read(string path)
        {
            return (Bitmap)ImageManipulator.FormattedByteArrayToImage(File.ReadAllBytes(path));
        }

        static void Write(string path, Image image)
        {
            ImageFormat format;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".bmp": format = ImageFormat.Bmp; break;
                case ".jpg": format = ImageFormat.Jpeg; break;
                case ".gif": format = ImageFormat.Gif; break;
                default: format = ImageFormat.Png; break;
            }
            File.WriteAllBytes(path, ImageManipulator.ImageToFormattedByteArray(format, image));
        }

        static int Main(string[] args)
        {
            Bitmap bmp;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "dither" when args.Length == 4:
                    bmp = Read(args[2]);
                    ImageManipulator.Dither(Enum.Parse<DitherStyle>(args[1]), bmp);
                    Write(args[3], bmp);
                    return 0;
                case "distort" when args.Length == 4:
                    bmp = Read(args[2]);
                    ImageManipulator.Distort(Enum.Parse<DistortionStyle>(args[1]), bmp);
                    Write(args[3], bmp);
                    return 0;
                case "subtract" when args.Length == 4:
                    bmp = Read(args[1]);
                    ImageManipulator.Operation(OperationType.Subtract, ref bmp, Read(args[2]));
                    Write(args[3], bmp);
                    return 0;
                case "blend" when args.Length == 5:
                    bmp = Read(args[2]);
                    ImageManipulator.AlphaBlend(ref bmp, Read(args[3]), float.Parse(args[1]));
                    Write(args[4], bmp);
                    return 0;
                case "binarysubtract" when args.Length == 5:
                    bmp = ImageManipulator.BinarySubtract(Read(args[2]), Read(args[3]), int.Parse(args[1]), Color.White, Color.Black);
                    if (bmp == null)
                    {
                        Console.WriteLine("The two pictures differ in size; nothing was written.");
                        return 1;
                    }
                    Write(args[4], bmp);
                    return 0;
                case "resize" when args.Length == 5:
                    bmp = Read(args[3]);
                    ImageManipulator.Resize(int.Parse(args[1]), int.Parse(args[2]), ref bmp);
                    Write(args[4], bmp);
                    return 0;
            }
            Console.Error.WriteLine("usage: dither <DitherStyle> <in> <out> | distort <DistortionStyle> <in> <out> | subtract <in1> <in2> <out>"
                + " | blend <amount> <in1> <in2> <out> | binarysubtract <threshold> <in1> <in2> <out> | resize <width> <height> <in> <out>");
            return 2;
        }
    }
}
