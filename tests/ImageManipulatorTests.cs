using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;

namespace EasyImages.Tests
{
    public class ImageManipulatorTests
    {
        static Bitmap Draw(int width, int height, Func<int, int, Color> color)
        {
            Bitmap bmp = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bmp.SetPixel(x, y, color(x, y));
            return bmp;
        }

        static Color Grey(int v) => Color.FromArgb(v, v, v);

        static (int R, int G, int B) Rgb(Bitmap bmp, int x, int y)
        {
            Color c = bmp.GetPixel(x, y);
            return (c.R, c.G, c.B);
        }

        [Fact]
        public void PngBytesDecodeToTheSamePixels()
        {
            Bitmap bmp = Draw(7, 5, (x, y) => Color.FromArgb(x * 30, y * 50, 200 - x * y));
            byte[] bytes = ImageManipulator.ImageToFormattedByteArray(ImageFormat.Png, bmp);
            Bitmap back = (Bitmap)ImageManipulator.FormattedByteArrayToImage(bytes);
            Assert.Equal(ImageFormat.Png, back.RawFormat);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 7; x++)
                    Assert.Equal(Rgb(bmp, x, y), Rgb(back, x, y));
        }

        [Fact]
        public void GreyDitheringGivesOnlyItsLevelsAndKeepsTheMean()
        {
            Bitmap bmp = Draw(20, 20, (x, y) => Grey(100));
            ImageManipulator.Dither(DitherStyle.BlackAndWhite, bmp);
            double sum = 0;
            for (int y = 0; y < 19; y++)
                for (int x = 0; x < 20; x++)
                {
                    var (r, g, b) = Rgb(bmp, x, y);
                    Assert.True(r == 0 || r == 255, $"({x},{y}) is {r}");
                    Assert.Equal((r, r), (g, b));
                    sum += r;
                }
            Assert.InRange(sum / (19 * 20), 90, 110);

            Bitmap gray256 = Draw(3, 2, (x, y) => Color.FromArgb(90, 60, 30));
            ImageManipulator.Dither(DitherStyle.Gray256, gray256);
            Assert.Equal((60, 60, 60), Rgb(gray256, 2, 1));
        }

        static readonly (int, int, int)[] VGA16 = {
            (0, 0, 0), (0, 0, 128), (0, 0, 255), (0, 128, 0), (0, 128, 128), (0, 255, 0), (0, 255, 255), (128, 0, 0),
            (128, 0, 128), (128, 128, 0), (128, 128, 128), (192, 192, 192), (255, 0, 0), (255, 0, 255), (255, 255, 0), (255, 255, 255) };

        [Fact]
        public void ColourDitheringUsesThePaletteAndKeepsTheMean()
        {
            Bitmap bmp = Draw(33, 24, (x, y) => Color.FromArgb(x * 7, y * 10, 255 - x * 7));
            ImageManipulator.Dither(DitherStyle.Color16, bmp);
            for (int y = 0; y < 23; y++)
                for (int x = 0; x < 33; x++)
                    Assert.Contains(Rgb(bmp, x, y), VGA16);

            Bitmap grey = Draw(20, 20, (x, y) => Grey(64));
            ImageManipulator.Dither(DitherStyle.Color16, grey);
            double mean = Enumerable.Range(0, 19 * 20).Average(i => Rgb(grey, i % 20, i / 20).R);
            Assert.InRange(mean, 56, 72);
        }

        [Fact]
        public void SubtractGivesTheDifferenceOfEachChannel()
        {
            Bitmap photo1 = Draw(5, 4, (x, y) => Color.FromArgb(200, 100, 50));
            ImageManipulator.Operation(OperationType.Subtract, ref photo1, Draw(5, 4, (x, y) => Color.FromArgb(50, 150, 50)));
            Assert.Equal((150, 50, 0), Rgb(photo1, 4, 3));

            Bitmap before = photo1;
            ImageManipulator.Operation(OperationType.Subtract, ref photo1, Draw(6, 4, (x, y) => Color.Black));
            Assert.Same(before, photo1);
            Assert.Equal((150, 50, 0), Rgb(photo1, 0, 0));
        }

        [Fact]
        public void AlphaBlendWeighsPhoto1ByTheAmount()
        {
            Bitmap photo1 = Draw(5, 4, (x, y) => Grey(200));
            ImageManipulator.AlphaBlend(ref photo1, Draw(5, 4, (x, y) => Grey(100)), 0.25f);
            Assert.Equal((125, 125, 125), Rgb(photo1, 4, 3));

            Bitmap before = photo1;
            ImageManipulator.AlphaBlend(ref photo1, Draw(6, 4, (x, y) => Grey(0)), 0.5f);
            Assert.Same(before, photo1);
            Assert.Equal((125, 125, 125), Rgb(photo1, 0, 0));
        }

        [Fact]
        public void BinarySubtractMarksWhereThePicturesDiffer()
        {
            Bitmap photo1 = Draw(10, 6, (x, y) => Grey(100));
            Bitmap photo2 = Draw(10, 6, (x, y) => Grey(x < 5 ? 100 : 160));
            Bitmap mask = ImageManipulator.BinarySubtract(photo1, photo2, 30, Color.White, Color.Black);
            for (int x = 0; x < 10; x++)
                Assert.Equal(x < 5 ? (0, 0, 0) : (255, 255, 255), Rgb(mask, x, 3));

            Assert.Null(ImageManipulator.BinarySubtract(photo1, Draw(10, 7, (x, y) => Grey(0)), 30, Color.White, Color.Black));
        }

        [Fact]
        public void ResizeDrawsAtTheNewSize()
        {
            Bitmap bmp = Draw(10, 10, (x, y) => Color.Red);
            ImageManipulator.Resize(20, 6, ref bmp);
            Assert.Equal(new Size(20, 6), bmp.Size);
            Assert.Equal((255, 0, 0), Rgb(bmp, 10, 3));
        }

        [Fact]
        public void BlurEvensOutACheckerboardOfOddWidth()
        {
            Func<int, int, Color> checker = (x, y) => Grey((x + y) % 2 == 0 ? 0 : 255);
            Bitmap light = Draw(101, 37, checker);
            ImageManipulator.Distort(DistortionStyle.Blur1, light);
            Assert.Equal((255, 255, 255), Rgb(light, 50, 17));

            Bitmap strong = Draw(101, 37, checker);
            ImageManipulator.Distort(DistortionStyle.Blur6, strong);
            for (int y = 10; y < 27; y++)
                for (int x = 20; x < 80; x++)
                    Assert.InRange(Rgb(strong, x, y).R, 117, 138);
        }

        [Fact]
        public void FiltersReachEveryInnerRow()
        {
            Bitmap bmp = Draw(40, 40, (x, y) => Grey(x == 30 ? 255 : 0));
            ImageManipulator.Distort(DistortionStyle.EmbossHorizontal, bmp);
            for (int y = 1; y < 39; y++)
            {
                for (int x = 1; x < 39; x++)
                    if (x < 29 || x > 31)
                        Assert.Equal((127, 127, 127), Rgb(bmp, x, y));
                Assert.Equal((255, 255, 255), Rgb(bmp, 30, y));
            }
        }
    }
}
