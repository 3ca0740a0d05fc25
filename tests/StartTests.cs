/*
 * Runs the repository's start script as a separate process and waits until ports 9000 and 8080
 * accept connections. It then drives the site over real HTTP with a burst of concurrent image
 * requests, a page GET and a postback with an empty code, which must bring the captcha message.
 * Finally it kills the script and checks that both ports refuse connections.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace captcha.Tests
{
	public class StartTests
	{
		private const string Site = "http://127.0.0.1:8080/";

		[Fact]
		public void StartServesFormImageAndPostbackUntilStopped()
		{
			Process start = Process.Start(new ProcessStartInfo("bash", "start") { WorkingDirectory = SiteHost.Root, UseShellExecute = false });
			try
			{
				// Polls once a second for up to ten minutes, where a SocketException means a port
				// is not listening yet; if the script exits early, the loop ends and the requests
				// below fail.
				for (DateTime end = DateTime.Now.AddMinutes(10); DateTime.Now < end && !start.HasExited; Thread.Sleep(1000))
					try { new TcpClient("127.0.0.1", 9000).Close(); new TcpClient("127.0.0.1", 8080).Close(); break; }
					catch (SocketException) { }

				// The first requests are 48 images at once: drawn together, they crashed the server.
				Task<HttpResponseMessage>[] images = new Task<HttpResponseMessage>[48];
				// Raises the per-host connection limit so all 48 requests can be in flight
				// together instead of queued.
				ServicePointManager.DefaultConnectionLimit = images.Length;
				HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
				for (int i = 0; i < images.Length; i++)
					images[i] = client.GetAsync(Site + "captchaimage.axd");
				foreach (Task<HttpResponseMessage> image in images)
				{
					Assert.Equal("image/jpeg", image.Result.Content.Headers.ContentType.MediaType);
					// Read little-endian, the leading bytes FF D8 give 0xD8FF.
					Assert.Equal(0xD8FF, BitConverter.ToUInt16(image.Result.Content.ReadAsByteArrayAsync().Result, 0));
				}

				string page = client.GetStringAsync(Site + "PWebForm1.aspx").Result;
				Assert.Contains("<img src=\"/captchaimage.axd\"", page);

				StringContent form = new StringContent(WebForm1Tests.PostBack(page, WebForm1Tests.Fields("Jano", "", "bOK=OK")),
					Encoding.UTF8, "application/x-www-form-urlencoded");
				Assert.Contains(WebForm1Tests.CaptchaMessage, client.PostAsync(Site + "PWebForm1.aspx", form).Result.Content.ReadAsStringAsync().Result);
			}
			finally
			{
				Process.Start("kill", start.Id.ToString()).WaitForExit();
				start.WaitForExit();
			}
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8080));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9000));
		}
	}
}
