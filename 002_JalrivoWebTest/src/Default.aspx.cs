/*
 * Test page that shows a repeater of image croppers loaded from a sample JPEG, with per-item crop
 * and undo buttons. Binding runs only on the first request, and the item handler fills each
 * cropper; the click handlers reach the cropper in the same repeater item as the clicked button.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Jalrivo.Web.Controls;
using System.IO;

namespace Jalrivo.Web.Test
{
    public partial class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Five zero values only set the item count; the item handler ignores the values.
                testRepeater.DataSource = new int[5];
                testRepeater.DataBind();
            }
        }

        protected void TestRepeaterItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            var cropper = e.Item.FindControl("crop") as ImageCropper;
            // The file is read again for every item, so each cropper gets its own byte array.
            var stream = File.OpenRead(Server.MapPath("~/sample.jpg"));
            var image = new byte[stream.Length];
            stream.Read(image, 0, image.Length);
            stream.Dispose();
            cropper.SourceImage = image;
        }

        protected void CropClick(object sender, EventArgs e)
        {
            // This relies on the button's direct parent being the RepeaterItem that contains the
            // "crop" control.
            var item = (sender as Button).Parent as RepeaterItem;
            var cropper = item.FindControl("crop") as ImageCropper;
            cropper.Crop();
        }

        protected void UndoClick(object sender, EventArgs e)
        {
            var item = (sender as Button).Parent as RepeaterItem;
            var cropper = item.FindControl("crop") as ImageCropper;
            cropper.Undo();
        }
    }
}
