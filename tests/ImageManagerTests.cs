/*
 * Tests ImageManager on real JPEG bytes built in memory. GetImageCropperDisplayImage scales a
 * source and proposes a crop area, and CropImageCropperImage cuts a display-pixel area out of the
 * source into the CropData buffer. The returned bytes are decoded to check sizes, coordinates and
 * colours.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Jalrivo.Web.Controls.Application;
using Jalrivo.Web.Controls.Model;
using Xunit;

namespace Jalrivo.Web.Controls.Tests
{
    public class ImageManagerTests
    {
        /// <summary>
        /// A JPEG whose left half is red and right half blue
        /// </summary>
        private static byte[] MakeJpeg(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.Red);
                // Width minus half the width also covers the odd pixel when the width is odd.
                graphics.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Flattens the coordinates so one array comparison checks all six values in order.
        /// </summary>
        private static int[] Area(CropAreaCordinates area)
        {
            return new[] { area.X, area.Y, area.Width, area.Height, area.MinWidth, area.MinHeight };
        }

        [Fact]
        public void DisplayImageIsScaledWithACentredCropAreaOfTheTargetProportions()
        {
            CropData data = new ImageManager().GetImageCropperDisplayImage(300, 200, MakeJpeg(800, 600), 90);

            // 800x600 scaled to width 300 gives height 600 * 300 / 800 = 225, and the centred
            // 300x200 area sits at Y = (225 - 200) / 2 = 12.5, kept as 12.
            using (Bitmap display = new Bitmap(new MemoryStream(data.Buffer)))
                Assert.Equal(new Size(300, 225), display.Size);
            // The minimum keeps 300 source pixels: 300 * 300 / 800 display pixels, rounded up
            Assert.Equal(new[] { 0, 12, 300, 200, 113, 76 }, Area(data.CropAreaCordinates));
        }

        [Fact]
        public void MinimumCropSizeIsClampedToTheCropAreaWhenTheSourceIsNarrowerThanTheTarget()
        {
            // Shown at 300x150, where a 3:2 area is 225x150, narrower than the 300 pixel minimum
            CropData data = new ImageManager().GetImageCropperDisplayImage(300, 200, MakeJpeg(200, 100), 90);

            // The source is enlarged to 300x150, and the full-height area is 150 * 3 / 2 = 225
            // wide at X = (300 - 225) / 2 = 37.5, kept as 37.
            Assert.Equal(new[] { 37, 0, 225, 150, 225, 150 }, Area(data.CropAreaCordinates));
        }

        [Theory]
        [InlineData(true, 200)]
        [InlineData(false, 150)]
        public void CropCutsTheChosenAreaToTheTargetSize(bool maintainAspectRatio, int expectedHeight)
        {
            // In display pixels of the 300 wide image: wholly inside the source's blue half
            CropData data = new CropData
            {
                Buffer = MakeJpeg(800, 600),
                CropAreaCordinates = new CropAreaCordinates { X = 180, Y = 30, Width = 100, Height = 50 }
            };

            // Display X 180 to 280 maps to source X 480 to about 747, right of the blue edge at
            // 400.
            new ImageManager().CropImageCropperImage(data, 300, 200, maintainAspectRatio, 90);

            using (Bitmap cropped = new Bitmap(new MemoryStream(data.Buffer)))
            {
                Assert.Equal(new Size(300, expectedHeight), cropped.Size);
                Color centre = cropped.GetPixel(150, expectedHeight / 2);
                // JPEG compression shifts colours, so thresholds are used instead of exact values.
                Assert.True(centre.B > 200 && centre.R < 50, centre.ToString());
            }
        }
    }
}
