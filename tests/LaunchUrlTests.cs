/*
 * Runs both launcher builds against a local HttpListener site and checks which URLs each one
 * requests before it hands one to the browser. Site answers every request on a background thread
 * from a table of statuses, giving 404 to anything else, and records each path and query it
 * receives. FreePort picks the ports for Site and for Dead, a URL where nothing listens. A launch
 * shows up only as a Win32Exception, so each test pairs that throw with the requests Site
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
	// Process.Start(url) throws Win32Exception under Mono 6.8: that throw is how a test sees a URL handed to the browser
	public class LaunchUrlTests
	{
		// a web site on 127.0.0.1 that answers each path and query with the status the test gives, and keeps what was asked
		sealed class Site : IDisposable
		{
			readonly HttpListener listener = new HttpListener();
			public readonly List<string> Asked = new List<string>();
			public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

			public Site(Dictionary<string, int> status)
			{
				listener.Prefixes.Add(Url);
				listener.Start();
				new Thread(delegate ()
				{
					while (listener.IsListening)
					{
						HttpListenerContext context;
						try
						{
							context = listener.GetContext();
						}
						catch (HttpListenerException)
						{
							// Dispose closes the listener, which makes the pending GetContext
							// throw; returning here ends the thread.
							return;
						}
						string asked = context.Request.Url.PathAndQuery;
						lock (Asked)
							Asked.Add(asked);
						context.Response.StatusCode = status.ContainsKey(asked) ? status[asked] : 404;
						context.Response.Close();
					}
				}) { IsBackground = true }.Start();
			}

			public void Dispose()
			{
				listener.Close();
			}
		}

		/// <summary>
		/// Binding to port 0 makes the OS pick an unused port, which is read back and then released
		/// for the caller.
		/// </summary>
		static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		// a URL where nothing answers
		static readonly string Dead = "http://127.0.0.1:" + FreePort() + "/";

		[Theory]
		[InlineData(Programs.LaunchUrlV4)]
		[InlineData(Programs.LaunchUrlPart)]
		public void NoArgumentsShowsUsageWithVersion(string program)
		{
			List<string> boxes = Programs.Run(program);
			Assert.Single(boxes);
			Assert.StartsWith("C1LaunchUrl [-test] url-to-launch", boxes[0]);
			Assert.Contains("(Version: 1.0.0.0)", boxes[0]);
		}

		[Theory]
		[InlineData(Programs.LaunchUrlV4)]
		[InlineData(Programs.LaunchUrlPart)]
		public void UrlsWithoutTestAreLaunchedUnasked(string program)
		{
			using (Site site = new Site(new Dictionary<string, int>()))
			{
				Assert.Throws<Win32Exception>(() => Programs.Run(program, site.Url + "page"));
				Assert.Empty(site.Asked);
			}
		}

		[Theory]
		[InlineData(Programs.LaunchUrlV4)]
		[InlineData(Programs.LaunchUrlPart)]
		public void DebugIsPassedOver(string program)
		{
			Assert.Empty(Programs.Run(program, "-debug"));
			// A lone -debug shows nothing and launches nothing, and -DEBUG in any case is ignored,
			// so Dead is launched as if it were the only argument.
			Assert.Throws<Win32Exception>(() => Programs.Run(program, "-DEBUG", Dead));
		}

		[Fact]
		public void V4TestLaunchesOnlyAnUrlThatAnswersOk()
		{
			using (Site site = new Site(new Dictionary<string, int> { { "/ok", 200 } }))
			{
				Assert.Throws<Win32Exception>(() => Programs.Run(Programs.LaunchUrlV4, "-test", site.Url + "missing", Dead, site.Url + "ok"));
				// /missing gets 404 and Dead refuses the connection, so both are skipped without a
				// launch; /ok gets 200 and is the only one launched.
				Assert.Equal(new[] { "/missing", "/ok" }, site.Asked);
			}
		}

		[Fact]
		public void PartTestAsksTrackFalseThenUrlAndLaunchesOnlyOnOk()
		{
			using (Site site = new Site(new Dictionary<string, int> { { "/missing?track=false", 500 }, { "/ok", 200 } }))
			{
				Assert.Throws<Win32Exception>(() => Programs.Run(Programs.LaunchUrlPart, "-test", site.Url + "missing", Dead, site.Url + "ok"));
				// /missing?track=false gets 500, so the plain URL is tried next and gets 404;
				// /ok?track=false gets 404 but plain /ok gets 200, which launches it.
				Assert.Equal(new[] { "/missing?track=false", "/missing", "/ok?track=false", "/ok" }, site.Asked);
			}
		}

		[Fact]
		public void PartTestLaunchesOnTrackFalseAlone()
		{
			using (Site site = new Site(new Dictionary<string, int> { { "/ok?track=false", 200 } }))
			{
				Assert.Throws<Win32Exception>(() => Programs.Run(Programs.LaunchUrlPart, "-test", site.Url + "ok"));
				// A 200 on the track=false form launches the URL without requesting the plain one.
				Assert.Equal(new[] { "/ok?track=false" }, site.Asked);
			}
		}
	}
}
