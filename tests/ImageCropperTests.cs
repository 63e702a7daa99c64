using System;
using Xunit;

namespace Jalrivo.Web.Controls.Tests
{
    public class ImageCropperTests
    {
        [Fact]
        public void ControlThrowsWhenTheSiteRegistersNoHandler()
        {
            // Outside a site no web.config registers the handler; building the children checks for it
            ApplicationException error = Assert.Throws<ApplicationException>(() => new ImageCropper().Controls);

            Assert.Contains(typeof(ImageCropperHttpHandler).FullName, error.Message);
        }
    }
}
