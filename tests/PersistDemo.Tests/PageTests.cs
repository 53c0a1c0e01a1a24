/*
 * Runs end-to-end tests against a live server. ServerFixture starts ./start once for the test
 * class on a port whose counterpart 10000 higher is also free, waits until the page answers, and
 * kills it on disposal. Each PageTests instance has its own cookie-keeping HttpClient, so each
 * test runs as its own session. Helpers pull input values out of the returned HTML with regular
 * expressions. Submit simulates a postback by sending the view state and event validation back
 * with new category values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PersistDemo.Tests
{
	/// <summary>
	/// Runs ./start on a free port (its FastCGI server takes the port 10000 above) and stops it afterwards
	/// </summary>

	public class ServerFixture : IDisposable
	{
		/// <summary>
		/// Address that every test requests; it is set before the server has answered.
		/// </summary>
		public readonly string sUrl;
		readonly Process process;

		/// <summary>
		/// Probes a port by binding briefly on loopback, and a SocketException means the port is
		/// taken.
		/// </summary>
		static bool Free(int nPort)
		{
			try
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
				listener.Start();
				listener.Stop();
				return true;
			}
			catch (SocketException) { return false; }
		}

		public ServerFixture()
		{
			string sRoot = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(sRoot, "start"))) sRoot = Path.GetDirectoryName(sRoot);
			// Tries 20000 through 20999 and takes the first n where both n and n + 10000 bind,
			// such as 20000 and 30000; First throws if none qualifies.
			int nPort = Enumerable.Range(20000, 1000).First(n => Free(n) && Free(n + 10000));
			sUrl = "http://127.0.0.1:" + nPort + "/AppPersist.aspx";
			ProcessStartInfo info = new ProcessStartInfo("bash", "start") { WorkingDirectory = sRoot, UseShellExecute = false,
				RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["PORT"] = nPort.ToString();
			process = Process.Start(info);
			// Output is redirected and drained asynchronously but discarded, so the child does not
			// stall on a full pipe.
			process.OutputDataReceived += (s, e) => {};
			process.ErrorDataReceived += (s, e) => {};
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// The first request compiles the page, which takes some seconds.
			using (HttpClient client = new HttpClient())
			{
				// Polls once a second for up to three minutes. A failed request surfaces from
				// .Result as an AggregateException and is ignored, and the loop gives up early if
				// the process has exited.
				for (DateTime dtEnd = DateTime.Now.AddMinutes(3); ; Thread.Sleep(1000))
				{
					try { if (client.GetAsync(sUrl).Result.StatusCode == HttpStatusCode.OK) break; }
					catch (AggregateException) {}
					if (DateTime.Now > dtEnd || process.HasExited) throw new InvalidOperationException("./start did not serve " + sUrl);
				}
			}
		}

		public void Dispose()
		{
			// Sends SIGTERM through the kill command, then waits for the bash process itself to
			// end.
			Process.Start("kill", "-TERM " + process.Id).WaitForExit();
			process.WaitForExit();
		}
	}

	public class PageTests : IClassFixture<ServerFixture>
	{
		readonly ServerFixture server;
		// One client a test keeps the session cookie across its requests.
		readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

		public PageTests(ServerFixture server) { this.server = server; }

		static string Input(string sHtml, string sId)
		{
			// Returns the first input tag carrying the given id, or an empty string when none
			// matches.
			return Regex.Match(sHtml, "<input [^>]*id=\"" + sId + "\"[^>]*>").Value;
		}

		static string Value(string sHtml, string sId)
		{
			// A missing tag or attribute yields an empty group, so the result is "" rather than an
			// exception.
			return WebUtility.HtmlDecode(Regex.Match(Input(sHtml, sId), "value=\"([^\"]*)\"").Groups[1].Value);
		}

		static bool Checked(string sHtml)
		{
			// Any occurrence of checked in the CbxDebug tag counts, for example checked="checked".
			return Input(sHtml, "CbxDebug").Contains("checked");
		}

		async Task<string> Submit(string sHtml, string sCategory, string sSubcategory)
		{
			// Echoes the hidden fields of the last page so the server takes this as its postback.
			// CbxDebug is left out, so the box comes back unchecked.
			Dictionary<string, string> form = new Dictionary<string, string> {
				{"__VIEWSTATE", Value(sHtml, "__VIEWSTATE")}, {"__EVENTVALIDATION", Value(sHtml, "__EVENTVALIDATION")},
				{"TbxCategory", sCategory}, {"TbxSubcategory", sSubcategory}, {"ButnSubmit", "Submit"} };
			return await (await client.PostAsync(server.sUrl, new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
		}

		[Fact]
		public async Task FirstVisitShowsDefaultsAndRestoredStatics()
		{
			string sHtml = await client.GetStringAsync(server.sUrl);
			Assert.Equal("Initial Category", Value(sHtml, "TbxCategory"));
			Assert.Equal("Initial Subcategory", Value(sHtml, "TbxSubcategory"));
			Assert.True(Checked(sHtml));
			Assert.Equal("4", Value(sHtml, "TbxPerPage"));
			Assert.Equal("this value is kept in the Application", Value(sHtml, "TbxApp"));
			Assert.Equal("Data Source=localhost;Initial Catalog=Images;Integrated Security=True", Value(sHtml, "TbxConnect"));
			// A new client has no session cookie, so this is visit 1 with nothing elapsed.
			Assert.Equal("1", Value(sHtml, "TbxVisit"));
			Assert.Equal("0", Value(sHtml, "TbxElapsed"));
			Assert.DoesNotContain("Persistence Failure!", sHtml);
		}

		[Fact]
		public async Task PostbacksKeepSessionFields()
		{
			string sHtml = await client.GetStringAsync(server.sUrl);
			// The delay makes the elapsed time shown on the postback at least one second.
			await Task.Delay(1500);
			sHtml = await Submit(sHtml, "Birds", "Owls");
			Assert.Equal("Birds", Value(sHtml, "TbxCategory"));
			Assert.Equal("Owls", Value(sHtml, "TbxSubcategory"));
			Assert.False(Checked(sHtml));
			Assert.Equal("2", Value(sHtml, "TbxVisit"));
			Assert.True(int.Parse(Value(sHtml, "TbxElapsed")) >= 1);
			Assert.DoesNotContain("Persistence Failure!", sHtml);

			// An emptied category stays empty rather than reverting to the default, and the visit
			// count keeps climbing.
			sHtml = await Submit(sHtml, "", "Owls");
			Assert.Equal("3", Value(sHtml, "TbxVisit"));
			Assert.Equal("", Value(sHtml, "TbxCategory"));
			Assert.DoesNotContain("Persistence Failure!", sHtml);
		}

		[Fact]
		public async Task PostbackOnNewSessionStartsOver()
		{
			// Posted without the session cookie of the visit that served it, as after a timeout.
			string sHtml = await new HttpClient().GetStringAsync(server.sUrl);
			// Submit posts with the test's own client, whose cookie jar holds no session yet. The
			// server therefore sees a new session, restarts the count at 1 and shows the defaults
			// instead of the posted values.
			sHtml = await Submit(sHtml, "Birds", "Owls");
			Assert.Equal("1", Value(sHtml, "TbxVisit"));
			Assert.Equal("Initial Category", Value(sHtml, "TbxCategory"));
			Assert.DoesNotContain("Persistence Failure!", sHtml);
		}
	}
}
