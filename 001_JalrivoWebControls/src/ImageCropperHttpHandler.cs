/*
 * Serves a cached display JPEG to the cropper's img tag. ProcessRequest reads a Guid from the
 * cropCacheId query value, looks up the byte array cached under that Guid's string and writes it
 * as image/jpeg; a missing or malformed id, or an absent entry, gives 404.
 */
using System;
using System.Web;

namespace Jalrivo.Web.Controls
{
    public class ImageCropperHttpHandler : IHttpHandler
    {
        /// <summary>
        /// It holds no state, so one instance may serve many requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string cacheKey = context.Request.QueryString["cropCacheId"];

            Guid cacheId;
            if (!TryParseCacheId(cacheKey, out cacheId))
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] buffer = context.Cache[cacheId.ToString()] as byte[];
            if (buffer == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentType = "image/jpeg";
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        private static bool TryParseCacheId(string value, out Guid id)
        {
            id = Guid.Empty;
            if (string.IsNullOrEmpty(value))
                return false;

            // The Guid constructor throws on bad input, and both caught exceptions turn into
            // false.
            try
            {
                id = new Guid(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
