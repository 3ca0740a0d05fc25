using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
				HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
				string page = null;
				for (DateTime end = DateTime.Now.AddMinutes(10); page == null && DateTime.Now < end && !start.HasExited; Thread.Sleep(1000))
					try { page = client.GetStringAsync(Site + "PWebForm1.aspx").Result; }
					catch (AggregateException) { }
				Assert.Contains("<img src=\"/captchaimage.axd\"", page);

				HttpResponseMessage image = client.GetAsync(Site + "captchaimage.axd").Result;
				Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
				Assert.Equal(0xD8FF, BitConverter.ToUInt16(image.Content.ReadAsByteArrayAsync().Result, 0));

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
