/*
 * Static raster helpers that edit System.Drawing bitmaps: encoding to and from byte arrays, box
 * blur and 3x3 convolution filters, grey and palette error-diffusion dithering, and per-byte
 * difference, threshold and blend of two images of equal size. Each pixel routine locks the full
 * bitmap as Format24bppRgb, walks the buffer with unsafe pointers in blue, green, red byte order,
 * steps over the Stride padding at each row end, and unlocks it when done. Distort and Dither
 * choose their parameters from an enum value. Distort hands the work to DistortBlur or Conv3x3,
 * while Dither quantises each pixel through DitherColor or DitherColorValue, which match against
 * the palette tables at the end of the class. AlphaBlend and the Subtract case of Operation swap a
 * new bitmap into the caller's ref argument and dispose the old one, Resize swaps one in without
 * disposing, and Subtract and BinarySubtract return a new bitmap, or null when an input is null or
 * the sizes differ.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;

namespace EasyImages
{
    public abstract class ImageManipulator
    {
        /// <summary>
        /// Output levels for the four-level grey dither. DitherColor picks entry i for the first i
        /// where the input is below 64*(i+1), so 50 gives 0, 100 gives 128, 130 gives 192 and 200
        /// gives 255.
        /// </summary>
        static int[] ColorReturnValue4 = new int[] { 0, 128, 192, 255 };
        /// <summary>
        /// Output levels for the sixteen-level grey dither, spaced evenly by 17 from 0 to 255.
        /// DitherColor picks entry i for the first i where the input is below 16*(i+1), so 100
        /// falls in i = 6 and becomes 102.
        /// </summary>
        static int[] ColorReturnValue16 = new int[] { 0, 17, 34, 51, 68, 85, 102, 119, 136, 153, 170, 187, 204, 221, 238, 255 };

        /// <summary>
        /// Clamps v into m..n, assuming m &lt;= n: SAT(300, 0, 255) is 255 and SAT(-12, 0, 255) is
        /// 0. The dither code needs it after adding a share of a signed error, which can push a
        /// channel outside the byte range.
        /// </summary>
        private static int SAT(int v, int m, int n)
        {
            return v < m ? m : v > n ? n : v;
        }

        /// <summary>
        /// Smallest of three values; on a tie either equal value is returned, which is the same
        /// number.
        /// </summary>
        private static int MIN3(int a, int b, int c)
        {
            return (a < b) ? ((c < a) ? c : a) : ((c < b) ? c : b);
        }

        /// <summary>
        /// Largest of three values, used with MIN3 by DitherGetHue to find the spread of a colour's
        /// channels.
        /// </summary>
        private static int MAX3(int a, int b, int c)
        {
            return (a > b) ? ((c > a) ? c : a) : ((c > b) ? c : b);
        }

        /// <summary>
        /// Encodes the image in the given format into a fresh memory stream and returns the written
        /// bytes; FormattedByteArrayToImage reverses it. The image itself is not modified.
        /// </summary>
        public static byte[] ImageToFormattedByteArray(ImageFormat imgf, Image i)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            i.Save(ms, imgf);
            // ToArray copies the stream's whole contents whatever its Position, so the array holds
            // the complete encoded image.
            return ms.ToArray();
        }

        /// <summary>
        /// Box blur done as two separable passes over one locked buffer: a horizontal sliding sum
        /// per row stored in ColTotals, then a vertical sliding sum of those totals per column,
        /// divided by the window area. Clarity sets the window size as a fraction of the image
        /// size: the closer it is to 1, the smaller the window. Near the edges, mirrored neighbours
        /// stand in for pixels outside the row or column.
        /// </summary>
        unsafe private static void DistortBlur(float Clarity, Bitmap bmp)
        {
            int i;
            // Three rounds of multiplying by 10, clamping to 1..10 and taking log10 keep Clarity
            // in 0..1 and push it towards the ends. From 0.50: 5 gives 0.69897, then 6.9897 gives
            // 0.84446, then 8.4446 gives 0.92658. Any start of 0.1 or less clamps to 1 and ends at
            // 0; a start of 1 stays 1.
            for (i = 0; i < 3; i++)
            {
                Clarity *= 10;
                if (Clarity < 1)
                    Clarity = 1;
                else if (Clarity > 10)
                    Clarity = 10;

                Clarity = (float)Math.Log10(Clarity);
            }

            // Window width and height in pixels, truncated. With the 0.92658 traced above and a
            // 400-pixel width, dx = (int)(0.07342 * 400) = 29. With a final Clarity of 0, dx is
            // the full width.
            int dx = (int)((1.0F - Clarity) * bmp.Width);
            int dy = (int)((1.0F - Clarity) * bmp.Height);

            // A window of one pixel or less would not change the image, so the method leaves
            // before locking anything. Blur1 (final Clarity about 0.99573) blurs a 1000 by 1000
            // image with dx = dy = 4 but leaves a 400 by 400 image untouched, since dx comes to 1
            // there.
            if (dx <= 1 || dy <= 1)
                return;

            // Half the averaging amount, since the average
            //is actually based on a square, not oblong (if not, we'll get cut off)
            int ds = dx / 2 + 1;

            // begin horizontal pass
            BitmapData bmdm = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format24bppRgb);

            // Alocate memory for the horizontal pass
            int[] ColTotals = new int[bmdm.Stride * bmdm.Height];

            // Horizontal pass. ColTotals has one int per byte of the locked buffer and uses the
            // same row-times-Stride layout, so each entry holds the window sum for that channel
            // byte; padding entries past Width*3 stay 0. This pass reads only the bitmap and
            // writes only ColTotals.
            for (int i3 = 0; i3 < bmdm.Height; i3++)
            {
                // Pixel Totals for the averaging
                int[] PixelTotals = new int[3];

                // Byte offset of row i3 from Scan0. The first loop below adds pixels 0..ds+1 of
                // the row to the three channel sums.
                int rowoffset = i3 * bmdm.Stride;
                // Row start (after scan0 because we're accessing bytes)
                byte* T = (byte*)(rowoffset + bmdm.Scan0.ToInt64());

                // Frontload the pixels
                for (int j3 = ds + 1; j3 >= 0; j3--)
                {
                    // Current pixel in the row
                    T = (byte*)(rowoffset + j3 * 3 + bmdm.Scan0.ToInt64());
                    PixelTotals[0] += *T;
                    T++;
                    PixelTotals[1] += *T;
                    T++;
                    PixelTotals[2] += *T;
                }

                // Adds pixels 1..ds-1 once more, standing in for the mirrored left side of the
                // window at -1..-(ds-1). The two loops together put 2*ds+1 pixels in the sums.
                // Each step of the sliding loop removes one and adds one, so the count stays
                // 2*ds+1.
                for (int j3 = ds - 1; j3 > 0; j3--)
                {
                    // Current pixel in the row
                    T = (byte*)(rowoffset + j3 * 3 + bmdm.Scan0.ToInt64());
                    PixelTotals[0] += *T;
                    T++;
                    PixelTotals[1] += *T;
                    T++;
                    PixelTotals[2] += *T;
                    T++;
                }

                // Slide the window along the row. Away from the edges, the sums stored for column
                // j3 cover columns j3-ds..j3+ds, because the step removes column j3-ds-1 and adds
                // column j3+ds.
                for (int j3 = 0; j3 < bmdm.Width; j3++)
                {
                    int cs = j3 - ds - 1;
                    // A leaving column left of the image is mirrored about column 0: with ds = 3
                    // at j3 = 1, cs = -3 becomes column 3.
                    if (cs < 0)
                        cs *= -1;
                    int ct = j3 + ds;
                    // An entering column past the right edge is mirrored back, repeating the last
                    // pixel: with Width 10, ct = 10 becomes 9 and ct = 11 becomes 8.
                    if (ct >= bmdm.Width)
                        ct = bmdm.Width * 2 - 1 - ct;

                    //last pixel
                    T = (byte*)(cs * 3 + rowoffset + bmdm.Scan0.ToInt64());

                    // Remove the three channel bytes of the leaving pixel from the sums.
                    PixelTotals[0] -= *T;
                    T++;
                    PixelTotals[1] -= *T;
                    T++;
                    PixelTotals[2] -= *T;

                    T = (byte*)(ct * 3 + rowoffset + bmdm.Scan0.ToInt64());

                    // Add the three channel bytes of the entering pixel.
                    PixelTotals[0] += *T;
                    T++;
                    PixelTotals[1] += *T;
                    T++;
                    PixelTotals[2] += *T;

                    // Store the pixel counts away for use this row.  We'll need these
                    // values again for the vertical pass
                    int PixelMapOffset = j3 * 3 + i3 * bmdm.Stride;
                    // Stored at the same offset the pixel has in the bitmap. The vertical pass
                    // reads only these sums, so no bitmap byte is read once writing to the bitmap
                    // begins.
                    ColTotals[PixelMapOffset] = PixelTotals[0];
                    ColTotals[PixelMapOffset + 1] = PixelTotals[1];
                    ColTotals[PixelMapOffset + 2] = PixelTotals[2];
                }
            }

            // Half the averaging amount, since the average
            //is actually based on a square, not oblong (if not, we'll get cut off)
            ds = dy / 2 + 1;
            // How many pixels we're going to average
            int PixelsAveraged = (2 * (dy / 2 + 1) + 1) * (2 * (dx / 2 + 1) + 1);

            // Now, process the vertical averaging;
            for (int i3 = 0; i3 < bmdm.Width; i3++)
            {
                // Vertical pass, one column at a time, with ds now taken from dy. PixelsAveraged
                // is the product of the two window lengths: with dx = dy = 4 each window is 2*3+1
                // = 7 long and the divisor is 49; with dx = dy = 29 it is 31 * 31 = 961.
                int[] PixelTotals = new int[3];
                // Byte offset of column i3 within a row; adding j3 * Stride moves down the column
                // in ColTotals. The two loops that follow load rows 0..ds+1 and then rows 1..ds-1
                // again, the same 2*ds+1 start as in the horizontal pass.
                int coloffset = i3 * 3;

                // Frontload the pixels
                for (int j3 = ds + 1; j3 >= 0; j3--)
                {
                    int PixelMapLine = coloffset + j3 * bmdm.Stride;
                    PixelTotals[0] += ColTotals[PixelMapLine];
                    PixelTotals[1] += ColTotals[PixelMapLine + 1];
                    PixelTotals[2] += ColTotals[PixelMapLine + 2];
                }

                for (int j3 = ds - 1; j3 > 0; j3--)
                {
                    int PixelMapLine = coloffset + j3 * bmdm.Stride;
                    PixelTotals[0] += ColTotals[PixelMapLine];
                    PixelTotals[1] += ColTotals[PixelMapLine + 1];
                    PixelTotals[2] += ColTotals[PixelMapLine + 2];
                }

                // Slide down the column. Each result is the sum of a (2*ds+1)-row block of
                // horizontal sums, divided by PixelsAveraged with truncation, and is written
                // straight into the bitmap. Only ColTotals is read here, so writing in place does
                // not feed blurred values into later pixels.
                for (int j3 = 0; j3 < bmdm.Height; j3++)
                {
                    // Same mirroring as the horizontal pass, now against Height: rows above 0
                    // reflect about row 0, and rows past the bottom reflect back from Height-1.
                    int cs = j3 - ds - 1;
                    if (cs < 0)
                        cs *= -1;

                    int PixelMapHeadLine = coloffset + cs * bmdm.Stride;
                    int ct = j3 + ds;
                    if (ct >= bmdm.Height)
                        ct = bmdm.Height * 2 - 1 - ct;
                    int PixelMapCurrentLine = coloffset + ct * bmdm.Stride;

                    //last pixel (done on the first strike, origionally it was done first))
                    PixelTotals[0] -= ColTotals[PixelMapHeadLine];
                    PixelTotals[1] -= ColTotals[PixelMapHeadLine + 1];
                    PixelTotals[2] -= ColTotals[PixelMapHeadLine + 2];

                    // Add the current one back
                    PixelTotals[0] += ColTotals[PixelMapCurrentLine];
                    PixelTotals[1] += ColTotals[PixelMapCurrentLine + 1];
                    PixelTotals[2] += ColTotals[PixelMapCurrentLine + 2];

                    // Calculate what color this pixel is, then apply it
                    // Address of pixel (i3, j3) in the locked buffer. The three averaged sums are
                    // written back as blue, green, red.
                    byte* outb = (byte*)bmdm.Scan0 + j3 * bmdm.Stride + i3 * 3;

                    *outb = (byte)(PixelTotals[0] / PixelsAveraged);
                    outb++;
                    *outb = (byte)(PixelTotals[1] / PixelsAveraged);
                    outb++;
                    *outb = (byte)(PixelTotals[2] / PixelsAveraged);

                }
            }

            // UnlockBits commits the written buffer to the bitmap, so the blur is visible only
            // after this call.
            bmp.UnlockBits(bmdm);
        }

        /// <summary>
        /// Returns the first installed encoder whose MimeType equals the given string exactly
        /// (ordinal and case-sensitive), or null when none matches.
        /// </summary>
        private static ImageCodecInfo getEncoderInfo(String mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Decodes bytes in any format GDI+ can read, such as the output of
        /// ImageToFormattedByteArray, into a new Image.
        /// </summary>
        public static System.Drawing.Image FormattedByteArrayToImage(byte[] b)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
            // The MemoryStream is left open and referenced by the image, because Image.FromStream
            // needs its stream to stay open for the image's lifetime.
            Image ret = Image.FromStream(ms);
            return ret;
        }

        /*
         * Calculate the sum of the squares of the differences
         * between the pax color and the given color
         */

        private static int DitherCalculateDistance(int rvalue, int bvalue, int gvalue, int red, int green, int blue)
        {
            // Squared RGB distance. The parameters run red, blue, green for the first colour and
            // red, green, blue for the second. Input (100, 50, 20) against (128, 0, 0) gives 400 +
            // 2500 + 784 = 3684.
            return ((bvalue - blue) * (bvalue - blue)) + ((gvalue - green) * (gvalue - green)) + ((rvalue - red) * (rvalue - red));
        }

        /* 
         * Calculate the "hue" of a colour.
         */

        private static int DitherGetHue(int red, int green, int blue)
        {
            int hue;
            // Hue on a 0..255 scale from the largest and smallest channels. It is computed only
            // for coloured pixels with 26 < max < 229, and every other case returns 0.
            int cmax = MAX3(blue, green, red);
            int cmin = MIN3(blue, green, red);
            int diff = cmax - cmin;

            /* 
             * If diff == 0, it's a grey; set hue to zero. Same if value < .1 or > .9
             */

            if (diff != 0 && cmax > 26 && cmax < 229)
            {

                /*
                 * Set hue (H)
                 */

                if (red == cmax)
                {
                    // Red is largest, so the hue is near 0. For (200, 100, 50), diff = 150 and hue
                    // = 42 * 50 / 150 = 14; the integer division truncates toward zero.
                    hue = 42 * (green - blue) / diff;
                } else
                    if (green == cmax)
                    {
                        // Green is largest: offset 85. The next branch, with blue largest, uses
                        // offset 170. Since the channel difference never exceeds diff, each sector
                        // spans at most 42 on either side of its offset.
                        hue = 85 + 42 * (blue - red) / diff;
                    } else
                    {
                        hue = 170 + 42 * (red - green) / diff;
                    }
                // Only the red sector can go negative, when blue exceeds green: (200, 50, 100)
                // gives -14, which becomes 241.
                if (hue < 0)
                {
                    hue += 255; /* In range 0 - 255 */
                }
            } else
            {
                hue = 0;
            }
            return hue;
        }


        /*
         * Returns the closest *exact* to the given RGB value.
         * 
         * Colors are *always* in ARGB format, and shouldn't be considered in either RGB or BGR format.
         * 
         * So this means that windows *always* thinks of the color 0xFF0000 as "Red",
         * and we'll therefore ignore any mask available to us.
         */

        private static int[] DitherColorValue(int color, int rvalue, int gvalue, int bvalue)
        {
            // Finds the palette entry nearest to an RGB colour for a 16 or 256 colour palette and
            // returns a new {r, g, b} array holding it. Each entry scores its squared distance
            // plus 4 times the entry's own hue, and the lowest score wins. Any other palette size
            // returns {0, 0, 0}. Each call scans the whole palette, so Color256 dithering costs
            // 256 distance and hue evaluations per pixel.
            int mindist;
            int distance;
            int index = 0;
            int[] value = new int[3];
            int[] newvalue = new int[3];
            int[] colorvalue = new int[3];

            // The starting best score is entry 0's distance plus 4 times the hue of the input
            // colour, not of entry 0. The loop below scores entry 0 again with its own hue, which
            // is 0 for the black first row of both tables.
            switch (color)
            {
                case 16:
                    mindist = DitherCalculateDistance(rvalue, bvalue, gvalue,
                                                        VGA16Colors[0, 0], VGA16Colors[0, 1], VGA16Colors[0, 2]) + 4 * (DitherGetHue(rvalue, gvalue, bvalue));
                    index = 0;
                    break;
                case 256:
                    mindist = DitherCalculateDistance(rvalue, bvalue, gvalue,
                                                        VGA256Colors[0, 0], VGA256Colors[0, 1], VGA256Colors[0, 2]) + 4 * (DitherGetHue(rvalue, gvalue, bvalue));
                    index = 0;
                    break;
                default:
                    // Unsupported sizes return all zeros. Dither reaches this with colors 0 when
                    // given a style it does not list.
                    return colorvalue;
            }

            for (int i = 0; i < color; i++)
            {
                switch (color)
                {
                    case 16:
                        distance = DitherCalculateDistance(rvalue, bvalue, gvalue,
                                        VGA16Colors[i, 0], VGA16Colors[i, 1], VGA16Colors[i, 2]);
                        newvalue[0] = VGA16Colors[i, 0];
                        newvalue[1] = VGA16Colors[i, 1];
                        newvalue[2] = VGA16Colors[i, 2];
                        break;
                    case 256:
                        distance = DitherCalculateDistance(rvalue, bvalue, gvalue,
                                                VGA256Colors[i, 0], VGA256Colors[i, 1], VGA256Colors[i, 2]);
                        newvalue[0] = VGA256Colors[i, 0];
                        newvalue[1] = VGA256Colors[i, 1];
                        newvalue[2] = VGA256Colors[i, 2];
                        break;
                    default:
                        return colorvalue;
                }

                // Each candidate gets 4 times its own hue added; greys and very dark or very
                // bright entries add nothing, since their hue is 0. For input (250, 10, 10) in the
                // 16 colour table, entry 12, {255, 0, 0}, scores 25 + 100 + 100 = 225 with hue 0
                // and wins.
                distance += 4 * DitherGetHue(newvalue[0], newvalue[1], newvalue[2]);

                // Strict less-than keeps the earliest entry on a tie, so the row order of the
                // tables matters.
                if (distance < mindist)
                {
                    mindist = distance;
                    index = i;
                }
            }

            // Copies the winner into a new array, so callers can change the result without
            // touching the palette.
            switch (color)
            {
                case 16:
                    colorvalue[0] = VGA16Colors[index, 0];
                    colorvalue[1] = VGA16Colors[index, 1];
                    colorvalue[2] = VGA16Colors[index, 2];
                    break;
                case 256:
                    colorvalue[0] = VGA256Colors[index, 0];
                    colorvalue[1] = VGA256Colors[index, 1];
                    colorvalue[2] = VGA256Colors[index, 2];
                    break;
                default:
                    return value;
            }

            return colorvalue;
        }

        /// <summary>
        /// Quantises a grey level 0..255 to 2, 4 or 16 output levels. Two levels split at 128; four
        /// and sixteen return the level-table entry for the first band the value falls below. Any
        /// other count, 255 included, returns 0.
        /// </summary>
        private static int DitherColor(int colors, int Yvalue)
        {
            int i;
            int grayvalue = 0;

            int currentdv;


            // Individual addressing on each of these colours (faster)
            switch (colors)
            {
                // Two levels: 0..127 become 0 and 128..255 become 255.
                case 2:

                    // Take our current intensity, dither it, assign it
                    grayvalue = Yvalue < 128 ? 0 : 255;
                    break;

                case 4:
                    {
                        // The last band ends at 256, so every byte value returns inside the loop;
                        // the break after it is reached only for values of 256 or more.
                        for (i = 0; i < 4; i++)
                        {
                            currentdv = (i * 64) + 64;
                            if (Yvalue < currentdv)
                            {
                                return ColorReturnValue4[i];
                            }
                        }
                    }
                    break;
                case 16:
                    {
                        // Bands of 16 ending at 256, so every byte value returns from the loop, as
                        // in the four-level case.
                        for (i = 0; i < 16; i++)
                        {
                            currentdv = (i * 16) + 16;
                            if (Yvalue < currentdv)
                            {
                                return ColorReturnValue16[i];
                            }
                        }
                    }
                    break;
                case 255:
                    break;
                case 3:
                default:
                    grayvalue = 0;
                    break;

            }

            return grayvalue;

        }

        /// <summary>
        /// Dithers the bitmap in place. Grey styles first replace each pixel with the plain mean of
        /// its channels; Gray256 stops there, and the other grey styles then quantise with
        /// DitherColor and spread the error with weights 7, 3, 5 and 1 out of 16. Colour styles
        /// quantise to the palette entry from DitherColorValue and spread per-channel errors
        /// through DitherSetColor. Pixels go left to right and top to bottom, so each one has
        /// received its shares of earlier errors before it is quantised.
        /// </summary>
        unsafe public static void Dither(DitherStyle ds, Bitmap im)
        {
            int colors = 0;
            bool grayscale = false;

            // A DitherStyle not listed here keeps colors 0 and grayscale false. The colour path
            // then runs with DitherColorValue returning {0, 0, 0}, and every pixel is written as
            // 0.
            switch (ds)
            {
                case DitherStyle.BlackAndWhite:
                    colors = 2;
                    grayscale = true;
                    break;
                case DitherStyle.Gray4:
                    colors = 4;
                    grayscale = true;
                    break;
                case DitherStyle.Gray16:
                    colors = 16;
                    grayscale = true;
                    break;
                case DitherStyle.Color16:
                    colors = 16;
                    grayscale = false;
                    break;
                case DitherStyle.Color256:
                    colors = 256;
                    grayscale = false;
                    break;
                case DitherStyle.Gray256:
                    colors = 256;
                    grayscale = true;
                    break;
            }

            // Locked once for the whole method; each branch below unlocks it.
            BitmapData bmd = im.LockBits(new Rectangle(0, 0, im.Width, im.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* ptr;

            int row, col, blue, red, green;
            byte* wptr;

            if (grayscale)
            {
                // Gray256: the three-channel mean is the final result and no dithering follows.
                if (256 == colors)
                {
                    // Average all of the colours
                    ptr = (byte*)bmd.Scan0;

                    for (row = 0; row < bmd.Height; row++)
                    {
                        for (col = 0; col < bmd.Width; col++)
                        {
                            wptr = ptr;
                            blue = *wptr;
                            wptr++;
                            green = *wptr;
                            wptr++;
                            red = *wptr;

                            // Unweighted mean, truncated: (30, 60, 90) gives 60. All three bytes
                            // are equal afterwards.
                            int gray = (blue + green + red) / 3;

                            wptr = ptr;
                            *wptr = (byte)gray;
                            wptr++;
                            *wptr = (byte)gray;
                            wptr++;
                            *wptr = (byte)gray;

                            ptr += 3;
                        }
                        // Skip the row padding. Stride can exceed Width * 3 because each 24bpp row
                        // is rounded up to a multiple of 4 bytes.
                        ptr += bmd.Stride - bmd.Width * 3;
                    }

                    im.UnlockBits(bmd);
                }
                else
                {
                    // Average all of the colours
                    ptr = (byte*)bmd.Scan0;

                    // The first pass greys the image exactly as Gray256 does. The dithering pass
                    // below reads only the first byte of each pixel and relies on all three bytes
                    // being equal.
                    for (row = 0; row < bmd.Height; row++)
                    {
                        for (col = 0; col < bmd.Width; col++)
                        {
                            wptr = ptr;
                            blue = *wptr;
                            wptr++;
                            green = *wptr;
                            wptr++;
                            red = *wptr;

                            int gray = (blue + green + red) / 3;

                            wptr = ptr;
                            *wptr = (byte)gray;
                            wptr++;
                            *wptr = (byte)gray;
                            wptr++;
                            *wptr = (byte)gray;

                            ptr += 3;
                        }
                        ptr += bmd.Stride - bmd.Width * 3;
                    }

                    // Do the dithering
                    ptr = (byte*)bmd.Scan0;

                    // The last row has no row below, so its pixels pass on only the share to
                    // their right.
                    for (row = 0; row < bmd.Height; row++)
                    {
                        for (col = 0; col < bmd.Width; col++)
                        {
                            wptr = ptr;

                            // Only the blue byte is read. After the grey pass and after every
                            // error share, all three bytes of a pixel hold the same value.
                            blue = *wptr;

                            // Get where we've redithered to for the storage,
                            int blueValue = DitherColor(colors, blue);
                            // Signed quantisation error: with 4 levels, 100 becomes 128 and the
                            // error is -28.
                            int blueError = blue - blueValue;
                            int Value = 0;

                            // Modify the Error + Pixel Ratio

                            wptr = ptr;
                            *wptr = (byte)blueValue;
                            wptr++;
                            *wptr = (byte)blueValue;
                            wptr++;
                            *wptr = (byte)blueValue;

                            // Old Pixel

                            // The last pixel of the picture has nothing after it.
                            if (row < bmd.Height - 1 || col < bmd.Width - 1)
                            {
                                // The byte triple right after this pixel in memory; for a pixel
                                // inside a row, that is its right neighbour.
                                wptr = (ptr + 3);

                                blue = *wptr;

                                // Adds 7/16 of the error, truncated toward zero: a neighbour of 90
                                // with error -28 gives (1440 - 196) / 16 = 77.
                                Value = (16 * blue + 7 * blueError) / 16;
                                // Clamped because a large error can push the neighbour below 0 or
                                // above 255 before the cast to byte.
                                Value = SAT(Value, 0, 255);

                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                            }

                            // Pixel 2

                            if (col > 0 && row < bmd.Height - 1)
                            {
                                // Below-left neighbour, one Stride down and one pixel back; it is
                                // skipped in column 0 and on the last row.
                                wptr = ptr + bmd.Stride - 3;

                                blue = *wptr;

                                // Gives 3/16 of the error.
                                Value = (16 * blue + 3 * blueError) / 16;

                                // Saturate
                                Value = SAT(Value, 0, 255);

                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                            }

                            // Pixel 3

                            if (row < bmd.Height - 1)
                            {
                                // Directly below, skipped on the last row.
                                wptr = ptr + bmd.Stride;

                                blue = *wptr;

                                // Gives 5/16 of the error.
                                Value = (16 * blue + 5 * blueError) / 16;
                                Value = SAT(Value, 0, 255);

                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                            }

                            // Pixel 4

                            if (col < bmd.Width - 1 && row < bmd.Height - 1)
                            {
                                // Below-right neighbour, with a weight of 1/16. When all four
                                // neighbours exist, the weights 7 + 3 + 5 + 1 total 16, so the
                                // whole error is passed on.
                                wptr = ptr + bmd.Stride + 3;

                                blue = *wptr;

                                Value = (16 * blue + blueError) / 16;
                                Value = SAT(Value, 0, 255);

                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                                wptr++;
                                *wptr = (byte)Value;
                            }

                            ptr += 3;
                        }

                        ptr += (bmd.Stride - (bmd.Width * 3));
                    }
                    // Unlocking commits the dithered grey pixels.
                    im.UnlockBits(bmd);
                }
            }
            else
            {
                // Colour path. Each pixel is replaced by its nearest palette colour, and
                // neighbours take weighted shares of the error. As in the grey path, the last row
                // passes on only the share to the right.
                ptr = (byte*)bmd.Scan0;

                // Each pixel is read as blue, green, red bytes, in memory order, and replaced by
                // the entry from DitherColorValue, which takes red, green, blue arguments.
                for (row = 0; row < bmd.Height; row++)
                {
                    for (col = 0; col < bmd.Width; col++)
                    {

                        wptr = ptr;
                        blue = *wptr;
                        wptr++;
                        green = *wptr;
                        wptr++;
                        red = *wptr;

                        //Get where we've redithered to for the storage,
                        int[] colors_return = DitherColorValue(colors, red, green, blue);

                        // Per-channel signed error. Input (250, 10, 10) on the 16 colour palette
                        // becomes {255, 0, 0}, giving errors -5, 10 and 10. The chosen colour is
                        // then written back as blue, green, red bytes.
                        int redError = red - colors_return[0];
                        int greenError = green - colors_return[1];
                        int blueError = blue - colors_return[2];

                        // Modify the Error + Pixel Ratio

                        wptr = ptr;
                        *wptr = (byte)colors_return[2];
                        wptr++;
                        *wptr = (byte)colors_return[1];
                        wptr++;
                        *wptr = (byte)colors_return[0];

                        // 7/16 of the error goes to the next pixel, where there is one, as in the
                        // grey path, and 3/16 and 1/16 to the row below. See DitherSetColor for
                        // how it is applied.
                        int[] return_color;
                        // The byte triple after this pixel receives 7/16 of each channel's error.
                        if (row < bmd.Height - 1 || col < bmd.Width - 1)
                        {
                            wptr = ptr + 3;

                            blue = *wptr;
                            wptr++;
                            green = *wptr;
                            wptr++;
                            red = *wptr;

                            // DitherSetColor takes and returns red, green, blue, so index 2 is
                            // written first to match the byte order.
                            return_color = DitherSetColor(red, green, blue, 7, redError, greenError, blueError);
                            //Old Pixel
                            wptr = ptr + 3;
                            *wptr = (byte)return_color[2];
                            wptr++;
                            *wptr = (byte)return_color[1];
                            wptr++;
                            *wptr = (byte)return_color[0];
                        }


                        // Below-left neighbour, 3/16 of each channel's error.
                        if (col > 0 && row < bmd.Height - 1)
                        {
                            wptr = ptr + bmd.Stride - 3;

                            blue = *wptr;
                            wptr++;
                            green = *wptr;
                            wptr++;
                            red = *wptr;

                            return_color = DitherSetColor(red, green, blue, 3, redError, greenError, blueError);
                            //Pixel 2
                            wptr = ptr + bmd.Stride - 3;
                            *wptr = (byte)return_color[2];
                            wptr++;
                            *wptr = (byte)return_color[1];
                            wptr++;
                            *wptr = (byte)return_color[0];
                        }

                        // Below-right neighbour, 1/16 of each channel's error.
                        if (col < bmd.Width - 1 && row < bmd.Height - 1)
                        {
                            wptr = ptr + bmd.Stride + 3;

                            blue = *wptr;
                            wptr++;
                            green = *wptr;
                            wptr++;
                            red = *wptr;

                            //Pixel 3
                            return_color = DitherSetColor(red, green, blue, 1, redError, greenError, blueError);
                            wptr = ptr + bmd.Stride + 3;

                            *wptr = (byte)return_color[2];
                            wptr++;
                            *wptr = (byte)return_color[1];
                            wptr++;
                            *wptr = (byte)return_color[0];
                        }



                        ptr += 3;
                    }

                    // Step over the row padding.
                    ptr += (bmd.Stride - (bmd.Width * 3));
                }
                // Unlocking commits the dithered colour pixels.
                im.UnlockBits(bmd);

            }
        }

        /// <summary>
        /// Adds Ratio/16 of each channel's signed error to that channel and clamps it to 0..255.
        /// For r = 100, an error of -40 and Ratio 7, (1600-280)/16 = 82. The result is in {r, g, b}
        /// order.
        /// </summary>
        private static int[] DitherSetColor(int r, int g, int b, int Ratio, int redError, int greenError, int blueError)
        {
            int[] value = new int[3];

            // Division truncates toward zero before clamping: r = 0 with redError -5 and Ratio 7
            // gives -35 / 16 = -2, which SAT raises to 0.
            value[0] = SAT((16 * r + Ratio * redError) / 16, 0, 255);
            value[1] = SAT((16 * g + Ratio * greenError) / 16, 0, 255);
            value[2] = SAT((16 * b + Ratio * blueError) / 16, 0, 255);

            return value;
        }

        /// <summary>
        /// Only Subtract is handled, and any other value leaves photo1 untouched. On Subtract,
        /// photo1 is replaced by a copy of the difference image and the old bitmap is disposed, so
        /// the caller must not keep or use the earlier reference. With a null input or different
        /// sizes photo1 is unchanged.
        /// </summary>
        public static void Operation(OperationType o, ref Bitmap photo1, Bitmap photo2)
        {
            switch (o)
            {
                case OperationType.Subtract:
                    // Keeps the caller's bitmap so it can still be disposed after photo1 is
                    // reassigned.
                    Bitmap tmp = photo1;
                    Bitmap difference = Subtract(photo1, photo2);
                    // Subtract returns null for a null input or a size mismatch, and photo1 then
                    // stays as it was.
                    if (difference == null)
                        break;
                    // new Bitmap(Image) copies the pixels, so the intermediate difference can be
                    // disposed at once.
                    photo1 = new Bitmap(difference);
                    difference.Dispose();
                    tmp.Dispose();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Blends photo2 into photo1 byte by byte, out = photo1 * blendAmount + photo2 * (1 -
        /// blendAmount), into a clone of photo1 that then replaces it. The old photo1 is disposed,
        /// so other references to it must not be used. A null input or different sizes return with
        /// photo1 unchanged. Results stay in 0..255 only when blendAmount is within 0..1.
        /// </summary>
        unsafe public static void AlphaBlend(ref Bitmap photo1, Bitmap photo2, float blendAmount)
        {
            // The non-short-circuit | evaluates both null tests; the outcome is the same as with
            // ||.
            if (photo1 == null | photo2 == null)
            {
                return;
            }
            else if (photo1.Width != photo2.Width || photo1.Height != photo2.Height)
            {
                return;
            }
            else
            {
                Bitmap Drawlayer = photo1;
                Bitmap Drawlayer2 = photo2;
                // The clone gives an output of photo1's size. It is locked WriteOnly, and every
                // pixel byte of each row is written below.
                Bitmap Blank = Drawlayer.Clone() as Bitmap;

                // Lock the bitmap's bits. 
                BitmapData bmPageData = Drawlayer.LockBits(new Rectangle(0, 0, Drawlayer.Width, Drawlayer.Height),
                                                ImageLockMode.ReadOnly,
                                                PixelFormat.Format24bppRgb);

                BitmapData bmPageData2 = Drawlayer2.LockBits(new Rectangle(0, 0, Drawlayer2.Width, Drawlayer2.Height),
                                                ImageLockMode.ReadOnly,
                                                PixelFormat.Format24bppRgb);

                // Lock the bitmap's bits.  
                BitmapData bmBlank = Blank.LockBits(new Rectangle(0, 0, Blank.Width, Blank.Height),
                                            ImageLockMode.WriteOnly,
                                            PixelFormat.Format24bppRgb);


                // Get the address of the first line for all instances.
                byte* ptr = (byte*)bmPageData.Scan0;
                byte* ptr2 = (byte*)bmPageData2.Scan0;
                byte* wptr = (byte*)bmBlank.Scan0;

                // Per byte, with the float result cast to byte by truncation: blendAmount 0.25
                // with 200 and 40 gives 50 + 30 = 80.
                for (int i = 0; i < bmPageData.Height; i++)
                {
                    for (int j = 0; j < bmPageData.Width; j++)
                    {
                        *wptr = (byte)(*ptr * blendAmount + *ptr2 * (1.0f - blendAmount));
                        ptr++;
                        ptr2++;
                        wptr++;

                        *wptr = (byte)(*ptr * blendAmount + *ptr2 * (1.0f - blendAmount));
                        ptr++;
                        ptr2++;
                        wptr++;

                        *wptr = (byte)(*ptr * blendAmount + *ptr2 * (1.0f - blendAmount));
                        ptr++;
                        ptr2++;
                        wptr++;
                    }

                    // Each pointer skips its own buffer's row padding.
                    ptr += bmPageData.Stride - (bmPageData.Width * 3);
                    ptr2 += (bmPageData2.Stride - (bmPageData2.Width * 3));
                    wptr += bmBlank.Stride - (bmBlank.Width * 3);
                }

                //unlock bits
                Drawlayer.UnlockBits(bmPageData);
                Drawlayer2.UnlockBits(bmPageData2);
                Blank.UnlockBits(bmBlank);

                //Reassign the bitmaps
                photo1.Dispose();
                // photo1 still referred to the input bitmap when it was disposed on the line
                // above; it now points at the blended clone.
                photo1 = Blank;
            }
        }

        /// <summary>
        /// Returns a new bitmap holding the absolute per-byte difference of two equal-size bitmaps,
        /// or null when either is null or the sizes differ. The inputs are only read, and the
        /// caller owns the result.
        /// </summary>
        unsafe private static Bitmap Subtract(Bitmap photo1, Bitmap photo2)
        {

            if (photo1 == null | photo2 == null)
            {
                return null;
            }
            else if (photo1.Width != photo2.Width || photo1.Height != photo2.Height)
            {
                return null;
            }


            Bitmap Drawlayer = photo1;
            Bitmap Drawlayer2 = photo2;
            // The clone supplies an output of photo1's size, and every pixel byte of it is
            // overwritten.
            Bitmap Blank = Drawlayer.Clone() as Bitmap;

            // Lock the bitmap's bits. 
            BitmapData bmPageData = Drawlayer.LockBits(new Rectangle(0, 0, Drawlayer.Width, Drawlayer.Height),
                                            ImageLockMode.ReadOnly,
                                            PixelFormat.Format24bppRgb);

            BitmapData bmPageData2 = Drawlayer2.LockBits(new Rectangle(0, 0, Drawlayer2.Width, Drawlayer2.Height),
                                            ImageLockMode.ReadOnly,
                                            PixelFormat.Format24bppRgb);

            // Lock the bitmap's bits.  
            BitmapData bmBlank = Blank.LockBits(new Rectangle(0, 0, Blank.Width, Blank.Height),
                                        ImageLockMode.WriteOnly,
                                        PixelFormat.Format24bppRgb);


            // Get the address of the first line for all instances.
            byte* ptr = (byte*)bmPageData.Scan0;
            byte* ptr2 = (byte*)bmPageData2.Scan0;
            byte* wptr = (byte*)bmBlank.Scan0;

            // Absolute difference per channel byte. The comparison comes first, so the larger
            // value is always the minuend: 30 and 200 give 170.
            for (int i = 0; i < bmPageData.Height; i++)
            {
                for (int j = 0; j < bmPageData.Width; j++)
                {
                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    ptr++;
                    ptr2++;
                    wptr++;

                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    ptr++;
                    ptr2++;
                    wptr++;

                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    ptr++;
                    ptr2++;
                    wptr++;
                }

                // The image line has been processed.  Increment the pointer the appropriate
                // amount to process the next line
                ptr += bmPageData.Stride - (bmPageData.Width * 3);
                ptr2 += (bmPageData2.Stride - (bmPageData2.Width * 3));
                wptr += bmBlank.Stride - (bmBlank.Width * 3);
            }

            //unlock bits
            Drawlayer.UnlockBits(bmPageData);
            Drawlayer2.UnlockBits(bmPageData2);
            Blank.UnlockBits(bmBlank);
            return Blank;
        }

        /// <summary>
        /// Difference mask. It takes the absolute per-channel difference as Subtract does, then
        /// sets each pixel to pos or neg, depending on whether the weighted brightness of the
        /// difference exceeds threshold. It returns a new bitmap, or null for a null input or a
        /// size mismatch. Only the R, G and B of pos and neg are used.
        /// </summary>
        unsafe public static Bitmap BinarySubtract(Bitmap photo1, Bitmap photo2, int threshold, Color pos, Color neg)
        {

            if (photo1 == null | photo2 == null)
            {
                return null;
            }
            else if (photo1.Width != photo2.Width || photo1.Height != photo2.Height)
            {
                return null;
            }


            Bitmap Drawlayer = photo1;
            Bitmap Drawlayer2 = photo2;
            Bitmap Blank = Drawlayer.Clone() as Bitmap;

            // Lock the bitmap's bits. 
            BitmapData bmPageData = Drawlayer.LockBits(new Rectangle(0, 0, Drawlayer.Width, Drawlayer.Height),
                                            ImageLockMode.ReadOnly,
                                            PixelFormat.Format24bppRgb);

            BitmapData bmPageData2 = Drawlayer2.LockBits(new Rectangle(0, 0, Drawlayer2.Width, Drawlayer2.Height),
                                            ImageLockMode.ReadOnly,
                                            PixelFormat.Format24bppRgb);

            // Lock the bitmap's bits.  
            BitmapData bmBlank = Blank.LockBits(new Rectangle(0, 0, Blank.Width, Blank.Height),
                                        ImageLockMode.WriteOnly,
                                        PixelFormat.Format24bppRgb);


            // Get the address of the first line for all instances.
            byte* ptr = (byte*)bmPageData.Scan0;
            byte* ptr2 = (byte*)bmPageData2.Scan0;
            byte* wptr = (byte*)bmBlank.Scan0;
            // r, g and bl keep the addresses of the three difference bytes of the current pixel,
            // so they can be overwritten with the chosen colour once all three are known.
            byte* r, g, bl;

            for (int i = 0; i < bmPageData.Height; i++)
            {
                for (int j = 0; j < bmPageData.Width; j++)
                {
                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    bl = wptr;
                    ptr++;
                    ptr2++;
                    wptr++;

                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    g = wptr;
                    ptr++;
                    ptr2++;
                    wptr++;

                    *wptr = (*ptr > *ptr2)
                                ? (byte)(*ptr - *ptr2)
                                : (byte)(*ptr2 - *ptr);
                    r = wptr;
                    ptr++;
                    ptr2++;
                    wptr++;

                    // Weighted brightness, with each term truncated on its own: a difference of R
                    // 100, G 50, B 200 gives 29 + 29 + 22 = 80. A pixel exactly at threshold gets
                    // neg. The largest possible value is 76 + 149 + 29 = 254, so any threshold of
                    // 254 or more makes every pixel neg.
                    if ((*r * 299 / 1000) + (*g * 587 / 1000) + (*bl * 114 / 1000) > threshold)
                    {
                        *r = pos.R;
                        *g = pos.G;
                        *bl = pos.B;
                    }
                    else
                    {
                        *r = neg.R;
                        *g = neg.G;
                        *bl = neg.B;
                    }

                }

                // The image line has been processed.  Increment the pointer the appropriate
                // amount to process the next line
                ptr += bmPageData.Stride - (bmPageData.Width * 3);
                ptr2 += (bmPageData2.Stride - (bmPageData2.Width * 3));
                wptr += bmBlank.Stride - (bmBlank.Width * 3);
            }

            //unlock bits
            Drawlayer.UnlockBits(bmPageData);
            Drawlayer2.UnlockBits(bmPageData2);
            Blank.UnlockBits(bmBlank);
            return Blank;
        }

        /// <summary>
        /// Replaces bmp with a new bitmap of the given size, holding bmp drawn scaled to fill it.
        /// The bitmap passed in is not disposed here, so whoever created it still owns it.
        /// </summary>
        public static void Resize(int newWidth, int newHeight, ref Bitmap bmp)
        {
            // The Bitmap(int, int) constructor gives Format32bppArgb, and zero or negative sizes
            // make it throw.
            Bitmap tmpnew = new Bitmap(newWidth, newHeight);
            using (Graphics g = Graphics.FromImage(tmpnew))
            {
                g.DrawImage(bmp, 0, 0, newWidth, newHeight);
            }
            bmp = tmpnew;
        }

        /// <summary>
        /// Applies one filter in place. Blur styles go to DistortBlur with a fixed Clarity and
        /// return at once; the other styles pick a 3x3 kernel for Conv3x3; a style in neither list
        /// leaves the image unchanged.
        /// </summary>
        public static void Distort(DistortionStyle ds, Bitmap im)
        {

            DistortionMethod distortion_method = null;

            // Blur Filters
            switch (ds)
            {
                // A lower Clarity gives a wider window. After DistortBlur's three log rounds,
                // Blur1's 0.95 leaves a window of about 0.4% of the image size, Blur4's 0.50 about
                // 7.3%, and Blur7's 0.05 the full width and height.
                case DistortionStyle.Blur1:
                    DistortBlur(0.95F, im);
                    return;
                case DistortionStyle.Blur2:
                    DistortBlur(0.80F, im);
                    return;
                case DistortionStyle.Blur3:
                    DistortBlur(0.65F, im);
                    return;
                case DistortionStyle.Blur4:
                    DistortBlur(0.50F, im);
                    return;
                case DistortionStyle.Blur5:
                    DistortBlur(0.35F, im);
                    return;
                case DistortionStyle.Blur6:
                    DistortBlur(0.20F, im);
                    return;
                case DistortionStyle.Blur7:
                    DistortBlur(0.05F, im);
                    return;
            }

            // Distortion Filters - 3x3 convolution Matrix
            switch (ds)
            {
                // The kernel weights, divisor and offset come from the DistortionMethod instance.
                case DistortionStyle.EdgeDetect:
                    distortion_method = DistortionMethod.EDGE_DETECT;
                    break;
                case DistortionStyle.EmbossAllDirections:
                    distortion_method = DistortionMethod.EMBOSS_ALL_DIRECTIONS;
                    break;
                case DistortionStyle.EmbossHorizontal:
                    distortion_method = DistortionMethod.EMBOSS_HORIZONTAL;
                    break;
                case DistortionStyle.EmbossHorizontalVertical:
                    distortion_method = DistortionMethod.EMBOSS_HORIZONTAL_VERTICAL;
                    break;
                case DistortionStyle.EmbossLossy:
                    distortion_method = DistortionMethod.EMBOSS_LOSSY;
                    break;
                case DistortionStyle.EmbossVertical:
                    distortion_method = DistortionMethod.EMBOSS_VERTICAL;
                    break;
                case DistortionStyle.LaplascianEmboss:
                    distortion_method = DistortionMethod.EMBOSS_LAPLASCIAN;
                    break;
                case DistortionStyle.MeanRemoval:
                    distortion_method = DistortionMethod.MEAN_REMOVAL;
                    break;
                case DistortionStyle.SharpenMore:
                    distortion_method = DistortionMethod.SHARPEN_MORE;
                    break;
                case DistortionStyle.Sharpen:
                    distortion_method = DistortionMethod.SHARPEN;
                    break;
            }

            // Null when ds matched neither switch.
            if (distortion_method != null)
            {
                // The bool result is not checked. With a Factor of 0, Conv3x3 returns false and
                // the image is unchanged.
                Conv3x3(im, distortion_method);
            }
        }

        /// <summary>
        /// Applies a 3x3 kernel to every interior pixel of b in place and returns true, or returns
        /// false without changes when the kernel's Factor is 0. Each output channel is the weighted
        /// sum of the nine source bytes of that channel, divided by Factor, plus Offset, clamped to
        /// 0..255. The outermost row and column on each side are not written, and images narrower
        /// or shorter than 3 pixels come back unchanged.
        /// </summary>
        unsafe private static bool Conv3x3(Bitmap b, DistortionMethod m)
        {
            // Avoid divide by zero errors
            if (0 == m.Factor)
                return false;

            // An unfiltered copy to read from, so each result uses neighbours that have not yet
            // been overwritten.
            Bitmap bSrc = (Bitmap)b.Clone();

            // GDI+ still lies to us - the return format is BGR, NOT RGB.
            BitmapData bmData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format24bppRgb);

            BitmapData bmSrc = bSrc.LockBits(new Rectangle(0, 0, bSrc.Width, bSrc.Height),
                                                    ImageLockMode.ReadWrite,
                                                    PixelFormat.Format24bppRgb);
            // Both bitmaps have the same width and are locked as 24bpp, so one stride addresses
            // rows in both buffers.
            int stride = bmData.Stride;
            int stride2 = stride * 2;

            byte* p = (byte*)bmData.Scan0;
            byte* pSrc = (byte*)bmSrc.Scan0;

            // Moves both pointers from the end of a row's pass to the start of the next row. After
            // nWidth steps of 3 bytes the pointer sits at 3 * (Width - 2), and adding Stride + 6 -
            // 3 * Width lands exactly at the next row's start.
            int nOffset = stride + 6 - b.Width * 3;
            int nWidth = b.Width - 2;
            int nHeight = b.Height - 2;

            int nPixel;

            // p and pSrc point at the top-left pixel of the current 3x3 window, and the result
            // goes to its centre, one Stride down and 3 bytes right.
            for (int y = 0; y < nHeight; ++y)
            {
                for (int x = 0; x < nWidth; ++x)
                {
                    // Red channel, the third byte of each pixel, at offsets 2, 5 and 8 across the
                    // window. With all weights 1, Factor 9, Offset 0 and a centre of 180 among
                    // eight neighbours of 90, the sum is 900 and the result is 100.
                    nPixel = (*(pSrc + 2) * m.TopLeft +
                                *(pSrc + 5) * m.TopMid +
                                *(pSrc + 8) * m.TopRight +
                                *(pSrc + 2 + stride) * m.MidLeft +
                                *(pSrc + 5 + stride) * m.Pixel +
                                *(pSrc + 8 + stride) * m.MidRight +
                                *(pSrc + 2 + stride2) * m.BottomLeft +
                                *(pSrc + 5 + stride2) * m.BottomMid +
                                *(pSrc + 8 + stride2) * m.BottomRight) / m.Factor + m.Offset;

                    // Clamp before the byte cast, so negative sums become 0 instead of wrapping.
                    if (nPixel < 0) nPixel = 0;
                    if (nPixel > 255) nPixel = 255;

                    *(p + 5 + stride) = (byte)nPixel;

                    // Green channel, the middle byte of each pixel.
                    nPixel = (*(pSrc + 1) * m.TopLeft +
                                *(pSrc + 4) * m.TopMid +
                                *(pSrc + 7) * m.TopRight +
                                *(pSrc + 1 + stride) * m.MidLeft +
                                *(pSrc + 4 + stride) * m.Pixel +
                                *(pSrc + 7 + stride) * m.MidRight +
                                *(pSrc + 1 + stride2) * m.BottomLeft +
                                *(pSrc + 4 + stride2) * m.BottomMid +
                                *(pSrc + 7 + stride2) * m.BottomRight) / m.Factor + m.Offset;

                    if (nPixel < 0) nPixel = 0;
                    if (nPixel > 255) nPixel = 255;

                    *(p + 4 + stride) = (byte)nPixel;

                    // Blue channel, the first byte of each pixel.
                    nPixel = (*(pSrc + 0) * m.TopLeft +
                                *(pSrc + 3) * m.TopMid +
                                *(pSrc + 6) * m.TopRight +
                                *(pSrc + stride + 0) * m.MidLeft +
                                *(pSrc + 3 + stride) * m.Pixel +
                                *(pSrc + 6 + stride) * m.MidRight +
                                *(pSrc + stride2 + 0) * m.BottomLeft +
                                *(pSrc + 3 + stride2) * m.BottomMid +
                                *(pSrc + 6 + stride2) * m.BottomRight) / m.Factor + m.Offset;

                    if (nPixel < 0) nPixel = 0;
                    if (nPixel > 255) nPixel = 255;

                    *(p + 3 + stride) = (byte)nPixel;

                    p += 3;
                    pSrc += 3;
                }

                p += nOffset;
                pSrc += nOffset;
            }

            b.UnlockBits(bmData);
            bSrc.UnlockBits(bmSrc);
            // Only the temporary copy is disposed; b keeps the filtered pixels after UnlockBits.
            bSrc.Dispose();

            return true;
        }


        unsafe void DoNothing(Bitmap bm)
        {
            // GDI+ still lies to us - the return format is BGR, NOT RGB.
            BitmapData bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format24bppRgb);


            byte* ptr = (byte*)bmData.Scan0;

            for (int y = 0; y < bmData.Height; ++y)
            {
                for (int x = 0; x < bmData.Width; ++x)
                {
                    byte b = *ptr++;
                    byte g = *ptr++;
                    byte r = *ptr++;
                }
                ptr += bmData.Stride - (bmData.Width * 3);
            }
            bm.UnlockBits(bmData);
        }

        // Dithering Colours


        // Our VGA colour tables, accurate to within 8 colors in either direction
        static int[,] VGA16Colors = new int[16, 3] {
	    {   0,   0,   0	}, {   0,   0, 128 }, {   0,   0, 255 }, {   0, 128,   0 },
        {   0, 128, 128 }, {   0, 255,   0 }, {   0, 255, 255 }, { 128,   0,   0 },
        { 128,   0, 128 }, { 128, 128,   0 }, { 128, 128, 128 }, { 192, 192, 192 },
        { 255,   0,   0 }, { 255,   0, 255 }, { 255, 255,   0 }, { 255, 255, 255 }
	    };

        /// <summary>
        /// Palette tables for DitherColorValue, this one and VGA16Colors above, with one {red,
        /// green, blue} row per entry. Row order decides ties, because the search keeps the first
        /// lowest score. The number of rows must equal the declared size, or the initializer does
        /// not compile.
        /// </summary>
        static int[,] VGA256Colors = new int[256, 3] {

			{   0,   0,   0 },
			{ 128,   0,   0 },
			{   0, 128,   0 },
			{ 128, 128,   0 },
			{   0,   0, 128 },
			{ 128,   0, 128 },
			{   0, 128, 128 },
			{ 192, 192, 192 },
			{ 192, 220, 192 },
			{ 212, 208, 200 },
			{   0,   0,  51 },
			{  51,   0,   0 },
			{  51,   0,  51 },
			{   0,  51,  51 },
			{  22,  22,  22 },
			{  28,  28,  28 }, 
			{  34,  34,  34 },
			{  41,  41,  41 },
			{  85,  85,  85 },
			{  77,  77,  77 }, 
			{  66,  66,  66 },
			{  57,  57,  57 },
			{ 255, 124, 128 },
			{ 255,  80,  80 },
			{ 214,   0, 147 },
			{ 204, 236, 255 },
			{ 239, 214, 198 },
			{ 231, 231, 214 },
			{ 173, 169, 144 },
			{  51, 255,   0 },
			{ 102,   0,   0 },
			{ 153,   0,   0 },
			{ 204,   0,   0 },
			{   0,  51,   0 },
			{  51,  51,   0 },
			{ 102,  51,   0 },
			{ 153,  51,   0 },
			{ 204,  51,   0 },
			{ 255,  51,   0 },
			{   0, 102,   0 },
			{  51, 102,   0 },
			{ 102, 102,   0 },
			{ 153, 102,   0 },
			{ 204, 102,   0 },
			{ 255, 102,   0 },
			{   0, 153,   0 },
			{  51, 153,   0 },
			{ 102, 153,   0 },
			{ 153, 153,   0 },
			{ 204, 153,   0 },
			{ 255, 153,   0 },
			{   0, 204,   0 },
			{  51, 204,   0 },
			{ 102, 204,   0 },
			{ 153, 204,   0 },
			{ 204, 204,   0 },
			{ 255, 204,   0 },
			{ 102, 255,   0 },
			{ 153, 255,   0 },
			{ 204, 255,   0 },
			{   0, 255,  51 },
			{  51,   0, 255 },
			{ 102,   0,  51 },
			{ 153,   0,  51 },
			{ 204,   0,  51 },
			{ 255,   0,  51 },
			{   0,  51, 255 },
			{  51,  51,  51 },
			{ 102,  51,  51 },
			{ 153,  51,  51 },
			{ 204,  51,  51 },
			{ 255,  51,  51 },
			{   0, 102,  51 },
			{  51, 102,  51 },
			{ 102, 102,  51 },
			{ 153, 102,  51 },
			{ 204, 102,  51 },
			{ 255, 102,  51 },
			{   0, 153,  51 },
			{  51, 153,  51 },
			{ 102, 153,  51 },
			{ 153, 153,  51 },
			{ 204, 153,  51 },
			{ 255, 153,  51 },
			{   0, 204,  51 },
			{  51, 204,  51 },
			{ 102, 204,  51 },
			{ 153, 204,  51 },
			{ 204, 204,  51 },
			{ 255, 204,  51 },
			{  51, 255,  51 },
			{ 102, 255,  51 },
			{ 153, 255,  51 },
			{ 204, 255,  51 },
			{ 255, 255,  51 },
			{   0,   0, 102 },
			{  51,   0, 102 },
			{ 102,   0, 102 },
			{ 153,   0, 102 },
			{ 204,   0, 102 },
			{ 255,   0, 102 },
			{   0,  51, 102 },
			{  51,  51, 102 },
			{ 102,  51, 102 },
			{ 153,  51, 102 },
			{ 204,  51, 102 },
			{ 255,  51, 102 },
			{   0, 102, 102 },
			{  51, 102, 102 },
			{ 102, 102, 102 },
			{ 153, 102, 102 },
			{ 204, 102, 102 },
			{   0, 153, 102 },
			{  51, 153, 102 },
			{ 102, 153, 102 },
			{ 153, 153, 102 },
			{ 204, 153, 102 },
			{ 255, 153, 102 },
			{   0, 204, 102 },
			{  51, 204, 102 },
			{ 153, 204, 102 },
			{ 204, 204, 102 },
			{ 255, 204, 102 },
			{   0, 255, 102 },
			{  51, 255, 102 },
			{ 153, 255, 102 },
			{ 204, 255, 102 },
			{ 255,   0, 204 },
			{ 204,   0, 255 },
			{   0, 153, 153 },
			{ 153,  51, 153 },
			{ 153,   0, 153 },
			{ 204,   0, 153 },
			{   0,   0, 153 },
			{  51,  51, 153 },
			{ 102,   0, 153 },
			{ 204,  51, 153 },
			{ 255,   0, 153 },
			{   0, 102, 153 },
			{  51, 102, 153 },
			{ 102,  51, 153 },
			{ 153, 102, 153 },
			{ 204, 102, 153 },
			{ 255,  51, 153 },
			{  51, 153, 153 },
			{ 102, 153, 153 },
			{ 153, 153, 153 },
			{ 204, 153, 153 },
			{ 255, 153, 153 },
			{   0, 204, 153 },
			{  51, 204, 153 },
			{ 102, 204, 102 },
			{ 153, 204, 153 },
			{ 204, 204, 153 },
			{ 255, 204, 153 },
			{   0, 255, 153 },
			{  51, 255, 153 },
			{ 102, 204, 153 },
			{ 153, 255, 153 },
			{ 204, 255, 153 },
			{ 255, 255, 153 },
			{   0,   0, 204 },
			{  51,   0, 153 },
			{ 102,   0, 204 },
			{ 153,   0, 204 },
			{ 204,   0, 204 },
			{   0,  51, 153 },
			{  51,  51, 204 },
			{ 102,  51, 204 },
			{ 153,  51, 204 },
			{ 204,  51, 204 },
			{ 255,  51, 204 },
			{   0, 102, 204 },
			{  51, 102, 204 },
			{ 102, 102, 153 },
			{ 153, 102, 204 },
			{ 204, 102, 204 },
			{ 255, 102, 153 },
			{   0, 153, 204 },
			{  51, 153, 204 },
			{ 102, 153, 204 },
			{ 153, 153, 204 },
			{ 204, 153, 204 },
			{ 255, 153, 204 },
			{   0, 204, 204 },
			{  51, 204, 204 },
			{ 102, 204, 204 },
			{ 153, 204, 204 },
			{ 204, 204, 204 },
			{ 255, 204, 204 },
			{   0, 255, 204 },
			{  51, 255, 204 },
			{ 102, 255, 153 },
			{ 153, 255, 204 },
			{ 204, 255, 204 },
			{ 255, 255, 204 },
			{  51,   0, 204 },
			{ 102,   0, 255 },
			{ 153,   0, 255 },
			{   0,  51, 204 },
			{  51,  51, 255 },
			{ 102,  51, 255 },
			{ 153,  51, 255 },
			{ 204,  51, 255 },
			{ 255,  51, 255 },
			{   0, 102, 255 },
			{  51, 102, 255 },
			{ 102, 102, 204 },
			{ 153, 102, 255 },
			{ 204, 102, 255 },
			{ 255, 102, 204 },
			{   0, 153, 255 },
			{  51, 153, 255 },
			{ 102, 153, 255 },
			{ 153, 153, 255 },
			{ 204, 153, 255 },
			{ 255, 153, 255 },
			{   0, 204, 255 },
			{  51, 204, 255 },
			{ 102, 204, 255 },
			{ 153, 204, 255 },
			{ 204, 204, 255 },
			{ 255, 204, 255 },
			{  51, 255, 255 },
			{ 102, 255, 204 },
			{ 153, 255, 255 },
			{ 204, 255, 255 },
			{ 255, 102, 102 },
			{ 102, 255, 102 },
			{ 255, 255, 102 },
			{ 102, 102, 255 },
			{ 255, 102, 255 },
			{ 102, 255, 255 },
			{ 165,   0,  33 },
			{  95,  95,  95 },
			{ 119, 119, 119 },
			{ 134, 134, 134 },
			{ 150, 150, 150 },
			{ 203, 203, 203 },
			{ 178, 178, 178 },
			{ 215, 215, 215 },
			{ 221, 221, 221 },
			{ 227, 227, 227 },
			{ 234, 234, 234 },
			{ 241, 241, 241 },
			{ 248, 248, 248 },
			{ 255, 251, 240 },
			{  58, 110, 165 },
			{ 128, 128, 128 },
			{ 255,   0,   0 },
			{   0, 255,   0 },
			{ 255, 255,   0 },
			{   0,   0, 255 },
			{ 255,   0, 255 },
			{   0, 255, 255 },
			{ 255, 255, 255 }
	    };

    }
}
