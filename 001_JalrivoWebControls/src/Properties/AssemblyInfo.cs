using System.Web.UI;

[assembly: WebResource("Jalrivo.Web.Controls.js.lib.prototype.js", "text/javascript")]
[assembly: WebResource("Jalrivo.Web.Controls.js.lib.builder.js", "text/javascript")]
[assembly: WebResource("Jalrivo.Web.Controls.js.lib.dragdrop.js", "text/javascript")]
[assembly: WebResource("Jalrivo.Web.Controls.js.cropper.js", "text/javascript")]
[assembly: WebResource("Jalrivo.Web.Controls.css.cropper.css", "text/css")]
