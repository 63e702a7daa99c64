/*
 * Resizes JPEG-encoded images for an in-page cropping tool and applies the crop the user picks.
 * GetImageCropperDisplayImage scales the source to the target width, keeping its aspect, and
 * returns that JPEG with a default selection and a minimum selection size, both in display pixels.
 * CropImageCropperImage later takes the source bytes and that selection, scales the selection back
 * to source pixels, and replaces the buffer with the cropped, resized JPEG. Both paths draw
 * through CropImage and encode through ConvertBitmapToArray, while GetCropArea supplies centred
 * rectangles of a given aspect.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using Jalrivo.Web.Controls.Model;

namespace Jalrivo.Web.Controls.Application
{
    internal class ImageManager
    {
        /// <summary>
        /// The displayed height follows the source aspect: a 1600x1200 source at width 400 gives
        /// ratio 0.75 and height 300, and minRatio, the source-to-display scale, is 4.
        /// </summary>
        public CropData GetImageCropperDisplayImage(int width, int height, byte[] sourceBuffer, long jpegQuality)
        {
            int displayHeight = 0;

            CropData cropData = new CropData();

            Bitmap sourceBitmap = new Bitmap(new MemoryStream(sourceBuffer));

            float ratio = (float)sourceBitmap.Height / sourceBitmap.Width;
            float minRatio = (float)sourceBitmap.Width / width;

            displayHeight = (int)(width * ratio);

            // A source already at the target width is passed through unchanged; otherwise GetThumb
            // disposes sourceBitmap itself, which is why only the else branch disposes it here.
            if (sourceBitmap.Width != width)
            {
                using (Bitmap displayImage = this.GetThumb(sourceBitmap, width, displayHeight))
                {
                    displayImage.SetResolution(72, 72);
                    cropData.Buffer = ConvertBitmapToArray(displayImage, jpegQuality);
                }
            }
            else
            {
                cropData.Buffer = sourceBuffer;
                sourceBitmap.Dispose();
            }


            // The default selection is the largest centred rectangle with the output's aspect that
            // fits the display image; for 400x300 shown and 400x300 wanted it is the whole image.
            Rectangle cropArea = GetCropArea(width, displayHeight, width, height);

            cropData.Width = width;
            cropData.Height = displayHeight;

            CropAreaCordinates cropAreaCordinates = new CropAreaCordinates();
            cropAreaCordinates.X = cropArea.Left;
            cropAreaCordinates.Y = cropArea.Top;
            cropAreaCordinates.Width = cropArea.Width;
            cropAreaCordinates.Height = cropArea.Height;

            // Clamping to 1 keeps a source narrower than the target from giving a minimum wider
            // than the display.
            if (minRatio < 1)
                minRatio = 1;

            // Scaled back by minRatio, the minimum width equals the target width, so the final
            // crop need not upscale: 400/4 = 100 display pixels wide, and 100*300/400 = 75 high.
            cropAreaCordinates.MinWidth = (int)Math.Ceiling(width / minRatio);

            cropAreaCordinates.MinHeight = (int)Math.Ceiling((float)cropAreaCordinates.MinWidth * height / width);

            // If even the default selection is smaller than that minimum, the minimum drops to the
            // default selection's size.
            if (cropAreaCordinates.MinWidth > cropAreaCordinates.Width)
            {
                cropAreaCordinates.MinWidth = cropAreaCordinates.Width;
                cropAreaCordinates.MinHeight = cropAreaCordinates.Height;
            }

            cropData.CropAreaCordinates = cropAreaCordinates;

            return cropData;
        }

        /// <summary>
        /// cropData.Buffer must hold the original source, and its selection must be in pixels of a
        /// display image that was width pixels wide; the result overwrites cropData.Buffer.
        /// </summary>
        public void CropImageCropperImage(CropData cropData, int width, int height, bool maintainAspectRatio, long jpegQuality)
        {
            Bitmap sourceBitmap = new Bitmap(new MemoryStream(cropData.Buffer));

            float ratio = (float)sourceBitmap.Width / width;

            int cropWidth = cropData.CropAreaCordinates.Width;
            int cropHeight = cropData.CropAreaCordinates.Height;

            // With a free aspect, the output height follows the selection's own aspect: a 200x100
            // selection at width 400 gives height 200.
            if (!maintainAspectRatio)
            {
                float displayHeightRatio = (float)cropHeight / cropWidth;
                height = (int)(width * displayHeightRatio);
            }

            // Display coordinates scale to source pixels: with a 1600-wide source and width 400,
            // ratio 4 maps (10,20,100,75) to (40,80,400,300).
            int cropX = (int)(cropData.CropAreaCordinates.X * ratio);
            int cropY = (int)(cropData.CropAreaCordinates.Y * ratio);
            cropWidth = (int)(cropWidth * ratio);
            cropHeight = (int)(cropHeight * ratio);

            Rectangle destinationArea = new Rectangle(0, 0, width, height);
            Rectangle sourceCropArea = new Rectangle(cropX, cropY, cropWidth, cropHeight);

            Bitmap newImage = this.CropImage(sourceBitmap, sourceCropArea, destinationArea);

            cropData.Buffer = ConvertBitmapToArray(newImage, jpegQuality);

            newImage.Dispose();
            sourceBitmap.Dispose();
        }

        /// <summary>
        /// Takes ownership of sourceBitmap and disposes it after drawing, so callers must not use
        /// it afterward.
        /// </summary>
        private Bitmap GetThumb(Bitmap sourceBitmap, int thumbWidth, int thumbHeight)
        {
            Rectangle destinationArea = new Rectangle(0, 0, thumbWidth, thumbHeight);
            Rectangle sourceCropArea = this.GetCropArea(sourceBitmap.Width, sourceBitmap.Height, thumbWidth, thumbHeight);

            Bitmap result = this.CropImage(sourceBitmap, sourceCropArea, destinationArea);

            sourceBitmap.Dispose();

            return result;
        }

        private Bitmap CropImage(Bitmap sourceBitmap, Rectangle sourceCropArea, Rectangle destinationArea)
        {
            // Because destinationArea starts at 0,0, Right and Bottom equal its width and height.
            Bitmap result = new Bitmap(destinationArea.Right, destinationArea.Bottom);

            Graphics imageSection = Graphics.FromImage(result);

            imageSection.InterpolationMode = InterpolationMode.HighQualityBicubic;
            imageSection.CompositingQuality = CompositingQuality.HighQuality;
            imageSection.SmoothingMode = SmoothingMode.HighQuality;
            // DrawImage stretches the source rectangle into the destination, so cropping and
            // scaling happen in one step.
            imageSection.DrawImage(sourceBitmap, destinationArea, sourceCropArea, GraphicsUnit.Pixel);
            imageSection.Dispose();

            return result;
        }

        /// <summary>
        /// Returns the largest rectangle with the destination's aspect that fits the source,
        /// centred on the axis it trims; a 400x600 source with a 400x300 destination takes the else
        /// branch and yields (0,150,400,300).
        /// </summary>
        private Rectangle GetCropArea(int sourceWidth,int sourceHeight, int destinationWidth, int destinationHeight)
        {
            Rectangle cropArea;

            float cropRatio = (float)destinationWidth / destinationHeight;
            float imageRatio = (float)sourceWidth / sourceHeight;

            if (imageRatio > cropRatio)
            {
                int projectedWidth = (int)(cropRatio * sourceHeight);
                cropArea = new Rectangle((sourceWidth - projectedWidth) / 2, 0, projectedWidth, sourceHeight);
            }
            else
            {
                int projectedHeight = (int)((float)destinationHeight / destinationWidth * sourceWidth);
                cropArea = new Rectangle(0, (sourceHeight - projectedHeight) / 2, sourceWidth, projectedHeight);
            }

            return cropArea;
        }

        private byte[] ConvertBitmapToArray(Bitmap image, long jpegQuality)
        {
            MemoryStream ms = new MemoryStream();

            ImageCodecInfo jpgEncoder = null;
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < encoders.Length; ++i)
            {
                ImageCodecInfo currentEncoder = encoders[i];

                // MIME types are compared lowercased, and the last matching encoder wins.
                if (currentEncoder.MimeType.ToLower() == "image/jpeg")
                    jpgEncoder = currentEncoder;
            }

            EncoderParameters encoderParams = new EncoderParameters(1);
            // Quality is the GDI+ JPEG quality level, from 0 to 100.
            encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, jpegQuality);

            image.Save(ms, jpgEncoder, encoderParams);

            return ms.ToArray();
        }
    }
}
