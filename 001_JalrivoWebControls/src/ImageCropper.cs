/*
 * An ASP.NET server control that shows an image with a client-side crop selection and crops it on
 * request. The source bytes and the generated display JPEG live in the application cache under a
 * Guid kept in ViewState, and ImageCropperHttpHandler serves the display bytes to the img tag by
 * that Guid. While CropEnabled is set, OnPreRender builds the display image if needed, emits the
 * script call that starts the selector and writes the current selection into a hidden field;
 * LoadPostData reads it back into cropArea on postback. Crop then cuts SourceImage with that
 * selection and replaces the display image, and Undo rebuilds the display image and turns cropping
 * back on.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Jalrivo.Web.Controls.Model;
using Jalrivo.Web.Controls.Application;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Web.Configuration;

namespace Jalrivo.Web.Controls
{
    public class ImageCropper : CompositeControl, IPostBackDataHandler
    {
        /// <summary>
        /// The img tag that shows the display image, and the hidden field that carries the
        /// selection as X;Y;Width;Height.
        /// </summary>
        private Image image = new Image();
        private HiddenField cropCords = new HiddenField();

        /// <summary>
        /// Current selection in display-image pixels; it is not kept in ViewState but filled by
        /// LoadPostData from the posted field or by CreateImage.
        /// </summary>
        private CropAreaCordinates cropArea = new CropAreaCordinates();

        /// <summary>
        /// Application-relative handler path, looked up once per application domain by
        /// CheckForHandler and shared by every instance.
        /// </summary>
        private static string httpHandlerPath = null;

        /// <summary>
        /// Initializes the child controls
        /// </summary>
        protected override void CreateChildControls()
        {
            this.EnsureChildControls();

            // Fails with an exception here, before rendering, if the handler that serves the
            // images is not registered.
            CheckForHandler();

            image.ID = "cropImage";
            // LoadPostData depends on this ID, reading the posted value under postDataKey +
            // "$cords".
            cropCords.ID = "cords";
            this.Controls.Add(cropCords);
            this.Controls.Add(image);

            base.CreateChildControls();
        }

        /// <summary>
        /// Executes pre render logic
        /// </summary>
        /// <param name="e">Pre render arguments</param>
        protected override void OnPreRender(EventArgs e)
        {
            if (this.CropEnabled)
            {
                this.InitClientCrop();

                this.InitImages();

                // Output height over width, sent to the script only when the aspect is fixed.
                float aspectRatio = (float)this.CroppedImageHeight / this.CroppedImageWidth;
                // The en-US culture forces a dot as the decimal separator; a comma would split the
                // script argument, so 0,75 would become two arguments.
                System.IFormatProvider format = new System.Globalization.CultureInfo("en-US", true);
                string aspectRatioStr = aspectRatio.ToString(format);

                // Arguments in order: minimum size (0 when AllowQualityLoss is set), the current
                // selection, the hidden field's client ID, the key-capture flag, the fixed-aspect
                // flag and the aspect ratio.
                image.Attributes["onload"] = string.Format("InitCrop(this.id, {0},{1},{2},{3},{4},{5}, '{6}', {7}, {8}, {9});",
                    this.AllowQualityLoss?0:this.cropArea.MinWidth,
                    this.AllowQualityLoss ? 0 : this.cropArea.MinHeight,
                    this.cropArea.X,
                    this.cropArea.Y,
                    this.cropArea.Width,
                    this.cropArea.Height,
                    this.cropCords.ClientID,
                    this.CaptureKeys.ToString().ToLower(),
                    this.MaintainAspectRatio?1:0,
                    this.MaintainAspectRatio ? aspectRatioStr : "0");

                // The handler finds the display bytes by this Guid.
                this.image.ImageUrl = string.Format("{0}?cropCacheId={1}", httpHandlerPath, CacheKey);
                // Seeding the hidden field with the server's selection means a postback with no
                // dragging still posts valid coordinates.
                this.cropCords.Value = string.Format("{0};{1};{2};{3}", this.cropArea.X, this.cropArea.Y, this.cropArea.Width, this.cropArea.Height);

                // Without this registration LoadPostData is not called on the next postback, and
                // the posted selection is not read.
                this.Page.RegisterRequiresPostBack(this);
            }
            else
                // Need to remove the onload attribute since the user can crop once and then undo the crop
                // If so we do not want the crop to be happen
                image.Attributes.Remove("onload");

            base.OnPreRender(e);
        }

        #region Public methods

        /// <summary>
        /// Does nothing unless a source image is cached and cropping is on; the result replaces the
        /// display image, so the handler then serves the cropped JPEG, and cropping stays off until
        /// Undo.
        /// </summary>
        public void Crop()
        {
            if (SourceImage != null && CropEnabled)
            {
                ImageManager manager = new ImageManager();

                CropData cropData = new CropData();

                cropData.Buffer = SourceImage;

                // cropArea holds the posted selection in display pixels, which
                // CropImageCropperImage scales to source pixels.
                cropData.CropAreaCordinates = cropArea;

                manager.CropImageCropperImage(cropData, this.CroppedImageWidth, this.CroppedImageHeight, this.MaintainAspectRatio, JpegQuality);
                this.Image = cropData.Buffer;
                CropEnabled = false;
            }
        }

        /// <summary>
        /// Rebuilds the display image from SourceImage and resets cropArea to the default
        /// selection.
        /// </summary>
        public void Undo()
        {
            this.CreateImage();
            this.CropEnabled = true;            
        }

        #endregion

        #region Public properties

        public long JpegQuality
        {
            // Settings are stored in ViewState so they survive postbacks; unset ones fall back to
            // the default in the getter.
            get { return (this.ViewState["jpegQuality"] == null ? 75 : (long)this.ViewState["jpegQuality"]); }
            set { this.ViewState["jpegQuality"] = value; }
        }

        public bool AllowQualityLoss
        {
            get { return this.ViewState["allowQualityLoss"] == null ? false : (bool)this.ViewState["allowQualityLoss"]; }
            set { this.ViewState["allowQualityLoss"] = value; }
        }

        public bool MaintainAspectRatio
        {
            get { return this.ViewState["maintainAspectRatio"] == null ? false : (bool)this.ViewState["maintainAspectRatio"]; }
            set { this.ViewState["maintainAspectRatio"] = value; }
        }

        public int CroppedImageWidth
        {
            get { return (this.ViewState["croppedImageWidth"] == null ? 0 : (int)this.ViewState["croppedImageWidth"]); }
            set { this.ViewState["croppedImageWidth"] = value; }
        }

        public int CroppedImageHeight
        {
            get { return (this.ViewState["croppedImageHeight"] == null ? 0 : (int)this.ViewState["croppedImageHeight"]); }
            set { this.ViewState["croppedImageHeight"] = value; }
        }

        public bool CropEnabled
        {
            get { return (this.ViewState["cropEnabled"] == null ? false : (bool)this.ViewState["cropEnabled"]); }
            set { this.ViewState["cropEnabled"] = value; }
        }

        public bool CaptureKeys
        {
            get { return (this.ViewState["captureKeys"] == null ? false : (bool)this.ViewState["captureKeys"]); }
            set { this.ViewState["captureKeys"] = value; }
        }

        public string AlternateText
        {
            get { return this.image.AlternateText; }
            set { this.image.AlternateText = value; }
        }

        /// <summary>
        /// Guid shared by the source and display cache entries, created on the first SetBuffer
        /// call.
        /// </summary>
        private Guid CacheKey
        {
            get { return (this.ViewState["cacheId"] == null ? Guid.Empty : (Guid)this.ViewState["cacheId"]); }
            set { this.ViewState["cacheId"] = value; }
        }

        /// <summary>
        /// Get or sets the original source image
        /// </summary>
        public byte[] SourceImage
        {
            get
            {
                // Source bytes sit under "source" plus the Guid, so the handler, which looks up
                // the bare Guid, does not serve them; this returns null once the entry expires.
                return this.Page.Cache["source" + CacheKey.ToString()] as byte[];
            }
            set
            {
                this.SetBuffer("source", value);            
            }
        }

        /// <summary>
        /// Gets or sets the displayed version of the image
        /// </summary>
        public byte[] Image
        {
            get 
            {
                return this.Page.Cache[CacheKey.ToString()] as byte[];
            }
            // Only the control sets the display image, through CreateImage or Crop.
            private set
            {
                this.SetBuffer(string.Empty, value);
            }
        }

        /// <summary>
        /// Minimum selection size from CreateImage, kept in ViewState because cropArea is rebuilt
        /// from post data on each postback.
        /// </summary>
        private int MinWidth
        {
            get { return (this.ViewState["minWidth"] == null ? 0 : (int)this.ViewState["minWidth"]); }
            set { this.ViewState["minWidth"] = value; }
        }

        private int MinHeight
        {
            get { return (this.ViewState["minHeight"] == null ? 0 : (int)this.ViewState["minHeight"]); }
            set { this.ViewState["minHeight"] = value; }
        }

        #endregion

        #region Private methods

        private void InitImages()
        {
            // Builds the display image only when a source exists and none is cached, as on the
            // first render after SourceImage is set or after the entry expires.
            if (this.SourceImage != null && this.Image == null)
            {
                this.CreateImage();
            }
        }

        private void CreateImage()
        {
            ImageManager manager = new ImageManager();
            CropData cropData = manager.GetImageCropperDisplayImage(this.CroppedImageWidth, this.CroppedImageHeight, this.SourceImage, JpegQuality);

            this.cropArea = cropData.CropAreaCordinates;

            this.MinWidth = this.cropArea.MinWidth;
            this.MinHeight = this.cropArea.MinHeight;

            this.Image = cropData.Buffer;
        }

        private void InitClientCrop()
        {
            // Scripts and the stylesheet are embedded resources served through WebResource URLs;
            // registering the includes by key keeps several croppers on a page from adding them
            // twice.
            string prototypeSrc = this.Page.ClientScript.GetWebResourceUrl(typeof(ImageCropper), "Jalrivo.Web.Controls.js.lib.prototype.js");
            string builderSrc = this.Page.ClientScript.GetWebResourceUrl(typeof(ImageCropper), "Jalrivo.Web.Controls.js.lib.builder.js");
            string dragDropSrc = this.Page.ClientScript.GetWebResourceUrl(typeof(ImageCropper), "Jalrivo.Web.Controls.js.lib.dragdrop.js");
            string cropperSrc = this.Page.ClientScript.GetWebResourceUrl(typeof(ImageCropper), "Jalrivo.Web.Controls.js.cropper.js");

            this.Page.ClientScript.RegisterClientScriptInclude("prototype.js", prototypeSrc);
            this.Page.ClientScript.RegisterClientScriptInclude("builder.js", builderSrc);
            this.Page.ClientScript.RegisterClientScriptInclude("dragdrop.js", dragDropSrc);
            this.Page.ClientScript.RegisterClientScriptInclude("cropper.js", cropperSrc);

            // The header check likewise adds the stylesheet link only once per page.
            if (this.Page.Header.FindControl("cropCss") == null)
            {
                HtmlGenericControl cssLink = new HtmlGenericControl("link");
                cssLink.ID = "cropCss";
                cssLink.Attributes.Add("rel", "stylesheet");
                cssLink.Attributes.Add("href", this.Page.ClientScript.GetWebResourceUrl(typeof(ImageCropper), "Jalrivo.Web.Controls.css.cropper.css"));
                cssLink.Attributes.Add("type", "text/css");
                cssLink.Attributes.Add("media", "screen");

                this.Page.Header.Controls.Add(cssLink);
            }
        }

        /// <summary>
        /// Replaces the cache entry for prefix plus the Guid; Cache.Add does not overwrite an
        /// existing entry, so the old one is removed first, and when no Guid exists yet a new one
        /// is made that both buffers then share.
        /// </summary>
        private void SetBuffer(string prefix, byte[] buffer)
        {
            if (CacheKey != Guid.Empty)
                this.Page.Cache.Remove(prefix + CacheKey.ToString());
            else
                this.SetCacheKey();

            this.AddBufferToCache(prefix + CacheKey.ToString(), buffer);            
        }

        private void AddBufferToCache(string cacheId, byte[] buffer)
        {
            // Sliding expiration equal to the session timeout in minutes keeps an entry alive
            // while it keeps being read within that span.
            this.Page.Cache.Add(
                cacheId,
                buffer,
                null,
                System.Web.Caching.Cache.NoAbsoluteExpiration,
                new TimeSpan(0, this.Page.Session.Timeout, 0),
                System.Web.Caching.CacheItemPriority.Normal,
                null);
        }

        private void SetCacheKey()
        {
            this.CacheKey = Guid.NewGuid();
        }

        /// <summary>
        /// Scans the httpHandlers section for ImageCropperHttpHandler, matched by full type name or
        /// assembly-qualified name, and stores its path with "~/" prepended unless it already
        /// starts with "~", so "img.ashx" becomes "~/img.ashx".
        /// </summary>
        private static void CheckForHandler()
        {
            if (httpHandlerPath == null)
            {
                HttpHandlersSection httpHandlerSection = WebConfigurationManager.GetWebApplicationSection("system.web/httpHandlers") as HttpHandlersSection;

                bool found = false;

                Type type = typeof(ImageCropperHttpHandler);

                string shortTypeName = type.ToString();
                string fullTypeName = type.AssemblyQualifiedName;

                foreach (HttpHandlerAction action in httpHandlerSection.Handlers)
                {
                    if (action.Type == shortTypeName || action.Type == fullTypeName)
                    {
                        found = true;
                        httpHandlerPath = action.Path.StartsWith("~") ? action.Path : "~/" + action.Path;
                        break;
                    }
                }

                // With no match the page fails at child-control creation rather than rendering
                // images with no handler behind them.
                if (!found)
                    throw new ApplicationException(string.Format("The HttpHandler {0} is not registered in the web.config", shortTypeName));
            }
        }

        #endregion

        #region IPostBackDataHandler Members

        /// <summary>
        /// Loads the post data manually so we can support more than one
        /// ImageCropper control on a page
        /// </summary>
        /// <param name="postDataKey">The unique key for this control</param>
        /// <param name="postCollection">The post collection</param>
        public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            // Expects four semicolon-separated integers, as in "10;20;100;75"; the minimum sizes
            // come from ViewState, not from the post.
            string cords = postCollection[postDataKey + "$cords"];

            if (!string.IsNullOrEmpty(cords))
            {
                string[] values = cords.Split(";".ToCharArray());

                cropArea.X = int.Parse(values[0]);
                cropArea.Y = int.Parse(values[1]);
                cropArea.Width = int.Parse(values[2]);
                cropArea.Height = int.Parse(values[3]);
                cropArea.MinWidth = this.MinWidth;
                cropArea.MinHeight = this.MinHeight;

                // Returning true makes the page call RaisePostDataChangedEvent, which does nothing
                // here.
                return true;
            }
            else
                return false;
        }

        public void RaisePostDataChangedEvent()
        {
            
        }

        #endregion
    }
}
