/*
 * Carries JPEG bytes, display size and selection between the cropper control and the image
 * routines.
 */
using System;

namespace Jalrivo.Web.Controls.Model
{
    internal class CropData
    {
        public byte[] Buffer { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public CropAreaCordinates CropAreaCordinates { get; set; }
    }
}
