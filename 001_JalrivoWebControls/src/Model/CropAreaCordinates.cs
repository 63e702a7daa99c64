/*
 * Selection rectangle in display-image pixels, plus the smallest width and height the selection
 * may shrink to.
 */
namespace Jalrivo.Web.Controls.Model
{
    internal class CropAreaCordinates
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int MinWidth { get; set; }
        public int MinHeight { get; set; }
    }
}
