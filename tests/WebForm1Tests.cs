/*
 * Drives PWebForm1.aspx in process through SiteHost, with every request in a test sharing one
 * Session, and checks how the captcha and the name field gate the secret element dSecret. Each
 * postback is built from the previous response's hidden fields, so tests chain Get and Post in
 * order. The expected code is read from the Session that the page filled.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace captcha.Tests
{
	public class WebForm1Tests
	{
		private SiteHost host = SiteHost.Start();

		private string Get()
		{
			string headers;
			return Encoding.UTF8.GetString(host.Run("/PWebForm1.aspx", null, true, out headers));
		}

		/// <summary>The form body of a postback: the given fields and the page's hidden fields.</summary>
		internal static string PostBack(string page, string fields)
		{
			StringBuilder form = new StringBuilder(fields);
			// Each hidden value is HTML-decoded from the markup, then URL-encoded for the body;
			// the pattern needs attributes in the order type, name, id, value.
			foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				form.Append("&" + hidden.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(hidden.Groups[2].Value)));
			return form.ToString();
		}

		private string Post(string page, string fields)
		{
			string headers;
			return Encoding.UTF8.GetString(host.Run("/PWebForm1.aspx", PostBack(page, fields), true, out headers));
		}

		private const string Secret = "id=\"dSecret\"";
		internal const string CaptchaMessage = "Zadaný kód nesúhlasí s obrázkom.";
		private const string NameMessage = "Zadaj meno.";

		internal static string Fields(string name, string code, string button)
		{
			// The input's name holds a dollar sign, sent as %24; name and code are appended
			// without encoding.
			return "itName=" + name + "&CaptchaControl1%24input=" + code + "&" + button;
		}

		[Fact]
		public void FirstGetRendersCaptchaAndStoresFreshCode()
		{
			host.SessionCode = "old";
			string page = Get();
			Assert.Contains("<img src=\"/captchaimage.axd\"", page);
			Assert.Contains("<label for=\"CaptchaControl1_input\">Zadaj kód ktorý vidíš na obrázku:</label>", page);
			Assert.Matches("<input name=\"CaptchaControl1\\$input\" [^>]*type=\"password\" maxlength=\"3\"", page);
			Assert.DoesNotContain(Secret, page);
			Assert.Matches("^[0-9]{3}$", host.SessionCode);
		}

		[Fact]
		public void RightCodeShowsSecretOnce()
		{
			string page = Get();
			string code = host.SessionCode;
			page = Post(page, Fields("Jano", code, "bOK=OK"));
			Assert.Contains(Secret, page);
			Assert.DoesNotContain(CaptchaMessage, page);
			Assert.Matches("^[0-9]{3}$", host.SessionCode);

			// Posting the same code a second time must fail, so a code is accepted only once.
			page = Post(page, Fields("Jano", code, "bOK=OK"));
			Assert.DoesNotContain(Secret, page);
			Assert.Contains(CaptchaMessage, page);
		}

		[Fact]
		public void WrongOrMissingInputShowsMessagesAndNoSecret()
		{
			string page = Get();
			string code = host.SessionCode;
			// Gives a different three-digit code: 999 wraps to 000, which keeps its leading zeros.
			string wrong = ((int.Parse(code) + 1) % 1000).ToString("000");
			foreach (string typed in new[] { wrong, "" })
			{
				page = Post(page, Fields("Jano", typed, "bOK=OK"));
				Assert.DoesNotContain(Secret, page);
				Assert.Contains(CaptchaMessage, page);
				Assert.DoesNotContain(NameMessage, page);
			}

			// Reads the code stored now, since the failed posts above may have changed it.
			page = Post(page, Fields("", host.SessionCode, "bOK=OK"));
			Assert.DoesNotContain(Secret, page);
			Assert.Contains(NameMessage, page);
			Assert.DoesNotContain(CaptchaMessage, page);
		}

		[Fact]
		public void HiddenCaptchaStoresNoCodeAndPasses()
		{
			host.HideCaptcha = true;
			string page = Get();
			Assert.DoesNotContain("CaptchaControl1", page);
			Assert.Null(host.SessionCode);
			page = Post(page, "itName=Jano&bOK=OK");
			Assert.Contains(Secret, page);
		}

		[Fact]
		public void CancelPostsBackWithoutValidating()
		{
			string page = Get();
			// The caption is sent percent-encoded in UTF-8; with an empty name and code, no
			// validation message may appear, so this button skips validation.
			page = Post(page, Fields("", "", "bCancel=Zru%C5%A1i%C5%A5"));
			Assert.Contains("name=\"bCancel\"", page);
			Assert.DoesNotContain(Secret, page);
			Assert.DoesNotContain(CaptchaMessage, page);
			Assert.DoesNotContain(NameMessage, page);
		}
	}
}
