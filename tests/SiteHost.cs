using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;

namespace captcha.Tests
{
	/// <summary>
	/// Runs requests inside an ASP.NET application domain made from a copy of src/, keeping one
	/// Session across them as a browser's cookie would.
	/// </summary>
	public class SiteHost : MarshalByRefObject
	{
		private SessionStateItemCollection items = new SessionStateItemCollection();

		/// <summary>The repository: the nearest folder above the tests' output that holds src/captcha.csproj.</summary>
		public static string Root
		{
			get
			{
				string root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "src", "captcha.csproj")))
					root = Path.GetDirectoryName(root.TrimEnd('/'));
				return root;
			}
		}

		/// <summary>The site's copy, made once a run: src/ without obj/, and this assembly in its bin/.</summary>
		private static readonly Lazy<string> Site = new Lazy<string>(delegate
		{
			string src = Path.Combine(Root, "src");
			string site = Path.Combine(Path.GetTempPath(), "captcha-site");
			if (Directory.Exists(site))
				Directory.Delete(site, true);
			foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
			{
				string target = site + file.Substring(src.Length);
				if (target.Contains("/obj/"))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			string assembly = typeof(SiteHost).Assembly.Location;
			File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)));
			return site;
		});

		public static SiteHost Start()
		{
			return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", Site.Value);
		}

		/// <summary>Hides the page's captcha from its Load on, as a page that does not need it would.</summary>
		public bool HideCaptcha;

		public string SessionCode
		{
			get { return items["CAPTCHAimg"] as string; }
			set { items["CAPTCHAimg"] = value; }
		}

		/// <summary>
		/// Runs one request through the handler that ASP.NET would give it: the compiled page, or
		/// the image handler. A null form is a GET.
		/// </summary>
		public byte[] Run(string path, string form, bool withSession, out string headers)
		{
			Request request = new Request(path.TrimStart('/'), form);
			HttpContext context = HttpContext.Current = new HttpContext(request);
			if (withSession)
				SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", items,
					new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			IHttpHandler handler = path.EndsWith(".axd")
				? new CaptchaHttpHandler()
				: PageParser.GetCompiledPageInstance(path, context.Server.MapPath(path), context);
			Page page = handler as Page;
			if (page != null && HideCaptcha)
				page.Load += delegate { page.FindControl("CaptchaControl1").Visible = false; };
			handler.ProcessRequest(context);
			context.Response.Flush();
			headers = request.Headers.ToString();
			return request.Body.ToArray();
		}

		private class Request : SimpleWorkerRequest
		{
			private byte[] form;
			public StringBuilder Headers = new StringBuilder();
			public MemoryStream Body = new MemoryStream();

			public Request(string page, string form) : base(page, null, TextWriter.Null)
			{
				this.form = form == null ? null : Encoding.UTF8.GetBytes(form);
			}

			public override string GetHttpVerbName()
			{
				return form == null ? "GET" : "POST";
			}

			public override string GetKnownRequestHeader(int index)
			{
				if (form != null && index == HeaderContentType)
					return "application/x-www-form-urlencoded";
				if (form != null && index == HeaderContentLength)
					return form.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}

			public override byte[] GetPreloadedEntityBody()
			{
				return form;
			}

			public override bool IsEntireEntityBodyIsPreloaded()
			{
				return true;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				Headers.Append(name + ": " + value + "\n");
			}

			public override void SendResponseFromMemory(byte[] data, int length)
			{
				Body.Write(data, 0, length);
			}
		}
	}
}
