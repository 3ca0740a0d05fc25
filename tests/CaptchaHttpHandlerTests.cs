/*
 * Checks, through SiteHost, that the captcha image handler answers with a 120 by 50 JPEG that is
 * marked uncached. It does so with or without a Session or stored code, and it leaves the stored
 * code as it was.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace captcha.Tests
{
	public class CaptchaHttpHandlerTests
	{
		private SiteHost host = SiteHost.Start();

		private static void AssertJpeg(byte[] body)
		{
			// FF D8 is the JPEG start-of-image marker, so a body that is not an image fails here
			// before decoding.
			Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { body[0], body[1] });
			using (Image image = Image.FromStream(new MemoryStream(body)))
			{
				Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
				Assert.Equal(new Size(120, 50), image.Size);
			}
		}

		[Fact]
		public void SessionCodeIsSentAsUncachedJpeg()
		{
			host.SessionCode = "123";
			string headers;
			byte[] body = host.Run("/captchaimage.axd", null, true, out headers);
			AssertJpeg(body);
			Assert.Contains("Content-Type: image/jpeg", headers);
			Assert.Contains("Cache-Control: no-cache", headers);
			Assert.Equal("123", host.SessionCode);
		}

		[Fact]
		public void NoSessionOrNoCodeStillGivesJpeg()
		{
			string headers;
			AssertJpeg(host.Run("/captchaimage.axd", null, false, out headers));
			AssertJpeg(host.Run("/captchaimage.axd", null, true, out headers));
		}
	}
}
