using System;
using System.Web;
using System.Web.SessionState;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Drawing.Text;

namespace captcha
{
    // the difference between IHttpHandler and IHttpAsyncHandler is that synch. http handlers
    // executions are linearized, while async http handlers present more challenging (and more complex)
    // programming model, but deliever better performance in certain cases
	
    public class CaptchaHttpHandler
                        : IHttpHandler,
                          IRequiresSessionState, IReadOnlySessionState
	{
		internal const string SESSION_CaptchaKey = "CAPTCHAimg";
		private const int DEFAULT_WIDTH = 120;
		private const int DEFAULT_HEIGHT = 50;

		private string familyName;
		private System.Random random = new Random();
		private static readonly object drawLock = new object();

		public bool IsReusable
		{
			get { return true; }
		}

        /// <summary>
        /// The fallback text "nos" (no session) or "err" (no stored code) is drawn in place of a
        /// code. The image is always produced.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Process the input -- in this case simply get the value we place in Session.
            string sText = string.Empty;
            if (context.Session == null)
                sText = "nos";
            else {
                sText = context.Session[SESSION_CaptchaKey] as string;
                if (sText == null) sText = "err";
            }
 
            // prepare image
            Bitmap objBMP = new System.Drawing.Bitmap(DEFAULT_WIDTH, DEFAULT_HEIGHT, PixelFormat.Format32bppRgb);
            // The handler only reads the session. Reading must follow the page render that stored
            // the code.
            // Requests draw one at a time: a reusable instance serves many at once, and its cached
            // brush, font and Random, like Mono's libgdiplus, are not safe to use from several threads.
            lock (drawLock)
            using (Graphics objGraphics = Graphics.FromImage(objBMP))
            {
                objGraphics.FillRectangle(this.UsedBrush, this.UsedRectangle);
 
                // fill text into the image
                objGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
 
                // create text path
                GraphicsPath graphicsPath = new GraphicsPath();
                graphicsPath.AddString(sText, this.UsedFont.FontFamily, ((int)this.UsedFont.Style), this.UsedFont.Size, this.UsedRectangle, format);
                float w = 4.0F;
                // Each corner of the text box moves inward by up to a quarter of the image size.
                // On a 120×50 image, that is at most 119/4 = 29.75 px horizontally and 49/4 =
                // 12.25 px vertically. The text then stays inside the image.
                PointF[] points = {
                    new PointF(this.random.Next(this.UsedRectangle.Width) / w, this.random.Next(this.UsedRectangle.Height) / w),
                    new PointF(this.UsedRectangle.Width - this.random.Next(this.UsedRectangle.Width) / w, this.random.Next(this.UsedRectangle.Height) / w),
                    new PointF(this.random.Next(this.UsedRectangle.Width) / w, this.UsedRectangle.Height - this.random.Next(this.UsedRectangle.Height) / w),
                    new PointF(this.UsedRectangle.Width - this.random.Next(this.UsedRectangle.Width) / w, this.UsedRectangle.Height - this.random.Next(this.UsedRectangle.Height) / w)
                };
                // Matrix defines a geometric transformation between 2 spaces
                Matrix matrix = new Matrix();
                // A perspective warp maps the text box onto the four moved corners. This distorts
                // the digits differently on each request.
                graphicsPath.Warp(points, this.UsedRectangle, matrix, WarpMode.Perspective, 0);
                // write text onto image
                HatchBrush hatchBrush = new HatchBrush(HatchStyle.LargeConfetti, Color.LightGray, Color.DarkGray);
                objGraphics.FillPath(hatchBrush, graphicsPath);
                hatchBrush.Dispose();
                matrix.Dispose();
                graphicsPath.Dispose();
                format.Dispose();
            }
 
            // adding the headers to the http response instructs the browser
            // how to handle the content
            context.Response.ContentType = "image/jpeg";
            // we disable caching of the response
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            // and then save the jpg image to the output stream
            objBMP.Save(context.Response.OutputStream, ImageFormat.Jpeg);
            objBMP.Dispose();
        }

        private Font _usedFont = null;
		/// <summary>
		/// The font is built once per handler instance. Because IsReusable is true, that instance
		/// may serve many requests.
		/// </summary>
		public Font UsedFont
		{
			get
			{
				if( this._usedFont == null )
				{
					this._usedFont = new Font(FontFamily.GenericSerif.Name, 40, FontStyle.Regular, GraphicsUnit.Pixel );
					Debug.WriteLine( "font cache NOT hit" );
				}
				else
					Debug.WriteLine( "font cache hit" );
				return this._usedFont;
			}
		}

		private Rectangle UsedRectangle = new Rectangle(0, 0, DEFAULT_WIDTH, DEFAULT_HEIGHT);

		Brush _usedBrush = null;
		/// <summary>
		/// The background brush is also created once and kept for later requests.
		/// </summary>
		public Brush UsedBrush
		{
			get
			{
                if (_usedBrush == null)
				    _usedBrush = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White);
		
				return _usedBrush;
			}
		}
	}
}
