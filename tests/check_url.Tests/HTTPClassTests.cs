/*
 * Runs HTTPClass.Validate_URLs end to end against one loopback HTTP listener, which the static
 * Server field starts once for all tests. Each test builds input text, either binary MARC21
 * records from Record or the Mnemonic text, and Check writes it to a temp file and returns either
 * the report or the error code. The tests assert on titles, status lines, content length, the
 * stylesheet header, error codes, the timeout and proxy routing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using check_url;
using Xunit;

namespace check_url.Tests
{
	public class HTTPClassTests
	{
		//One listener on 127.0.0.1 answers /ok (200, 5 bytes), /missing (404) and /slow (after 2 s), and serves as the proxy
		static readonly string Server = Serve();

		static string Serve()
		{
			// Port 0 lets the OS choose a free port, and the listener is stopped at once so
			// HttpListener can claim that port.
			TcpListener t = new TcpListener(IPAddress.Loopback, 0);
			t.Start();
			int port = ((IPEndPoint)t.LocalEndpoint).Port;
			t.Stop();
			HttpListener l = new HttpListener();
			// The "+" host accepts any Host header, so proxied requests for other host names reach
			// this listener too.
			l.Prefixes.Add("http://+:" + port + "/");
			l.Start();
			new Thread(delegate ()
			{
				while (true)
				{
					HttpListenerContext c = l.GetContext();
					// Each request is handled on a pool thread, so the 2 s sleep for /slow doesn't
					// hold up other requests.
					ThreadPool.QueueUserWorkItem(delegate
					{
						string path = c.Request.Url.AbsolutePath;
						if (path == "/slow")
							Thread.Sleep(2000);
						// Every path except /missing gets 200, and every response carries the same
						// 5-byte body.
						c.Response.StatusCode = path == "/missing" ? 404 : 200;
						c.Response.ContentLength64 = 5;
						c.Response.OutputStream.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
						c.Response.Close();
					});
				}
			}) { IsBackground = true }.Start();
			return "http://127.0.0.1:" + port;
		}

		//A binary MARC21 record of fields given as tag + data
		static string Record(params string[] fields)
		{
			string dir = "", body = "";
			foreach (string f in fields)
			{
				// A directory entry is the tag, the data length plus its terminator (f.Length - 3
				// + 1) in 4 digits, and the offset in the body in 5 digits. For example, "001rec1"
				// gives "001" "0005" "00000".
				dir += f.Substring(0, 3) + (f.Length - 2).ToString("D4") + body.Length.ToString("D5");
				body += f.Substring(3) + "\x1E";
			}
			// The base address is the 24-byte leader plus the directory plus its terminator. One
			// field "001rec1" gives 37, and a total length of 37 + 5 + 1 = 43.
			int bas = 25 + dir.Length;
			return (bas + body.Length + 1).ToString("D5") + "nam a22" + bas.ToString("D5") + " a 4500" + dir + "\x1E" + body + "\x1D";
		}

		static string Check(HTTPClass h, string text, string[] fields, string dest = null)
		{
			string source = Path.GetTempFileName();
			dest = dest ?? Path.GetTempFileName();
			File.WriteAllText(source, text);
			int error;
			// Success and failure both come back as one string, so assertions compare text either
			// way.
			return h.Validate_URLs(source, dest, fields, out error) ? File.ReadAllText(dest) : "error " + error;
		}

		string Mnemonic = "=LDR  00000nam a2200000 a 4500\n=001  rec1\nab\n=245  10$aTitled\n=500  \\\\$aSee " + Server +
			"/ok\n=856  40$u" + Server + "/missing$zNote\n\n=LDR  00000nam a2200000 a 4500\n=856  40$u" + Server + "/ok\n\n";

		[Fact]
		public void BinaryMarcIsReportedPerUrlWithTitleStatusAndLength()
		{
			HTTPClass h = new HTTPClass();
			int events = 0;
			h.UpdateStatus += delegate { events++; };
			string report = Check(h, Record("001rec1", "24510\u001FaFirst", "85640\u001Fu" + Server + "/ok") +
				Record("24500\u001FaSecond", "85640\u001Fu" + Server + "/missing\u001FzNote"), new string[] { "856" });

			Assert.Contains("<title>First</title>\n<url>" + Server + "/ok</url>\n<statuscode>200</statuscode>\n<statusmessage>OK</statusmessage>", report);
			Assert.Contains("<contentlength>5</contentlength>", report);
			Assert.Contains("<title>Second</title>\n<url>" + Server + "/missing</url>\n<statuscode>404</statuscode>\n<statusmessage>Not Found</statusmessage>", report);
			// One event per checked URL, and the two records hold one URL each.
			Assert.Equal(2, events);
		}

		[Fact]
		public void MnemonicFieldsAndTitles()
		{
			HTTPClass h = new HTTPClass();
			h.IsMARC = false;
			string report = Check(h, Mnemonic, new string[] { "856" });
			// With field 856 only, the URL inside field 500 is left out, while "all" includes it.
			Assert.DoesNotContain("<title>Titled</title>\n<url>" + Server + "/ok", report);
			Assert.Contains("<title>Titled</title>\n<url>" + Server + "/missing</url>", report);
			// The second record has no 245, so its title is reported as "undefined".
			Assert.Contains("<title>undefined</title>\n<url>" + Server + "/ok</url>", report);

			Assert.Contains("<title>Titled</title>\n<url>" + Server + "/ok</url>", Check(h, Mnemonic, new string[] { "all" }));

			h.MARC_Title = "001";
			Assert.Contains("<title>rec1</title>", Check(h, Mnemonic, new string[] { "856" }));
		}

		[Fact]
		public void ReportTypeDecidesTheStylesheetLine()
		{
			HTTPClass h = new HTTPClass();
			h.IsMARC = false;
			h.XSLT_PATH = "report.xsl";
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<?xml-stylesheet type=\"text/xsl\" href=\"report.xsl\" ?>\n<url_validate>", Check(h, "", new string[] { "856" }));
			h.reportType = HTTPClass.REPORT_TYPE.XML;
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<url_validate>", Check(h, "", new string[] { "856" }));
		}

		[Fact]
		public void BadInputReturnsFalseWithItsCode()
		{
			HTTPClass h = new HTTPClass();
			Assert.Equal("error -1", Check(h, "not MARC", new string[] { "856" }));
			h.IsMARC = false;
			// A destination of " " is not a usable path.
			Assert.Equal("error " + HTTPClass.UNDEFINED_FILE, Check(h, Mnemonic, new string[] { "856" }, " "));
			Assert.Equal("error " + HTTPClass.NULLFIELDS, Check(h, Mnemonic, null));
			Assert.Equal("error " + HTTPClass.ZEROFIELDS, Check(h, Mnemonic, new string[0]));
			h.Abort_Process = true;
			Assert.Equal("error 0", Check(h, Mnemonic, new string[] { "856" }));
		}

		[Fact]
		public void RequestTimesOutOrGoesThroughTheProxy()
		{
			HTTPClass h = new HTTPClass();
			h.IsMARC = false;
			// 500 ms is well under the 2 s delay of /slow.
			h.Timeout = 500;
			string report = Check(h, "=856  40$u" + Server + "/slow\n\n", new string[] { "856" });
			Assert.Contains("<statuscode>Timeout</statuscode>\n<statusmessage></statusmessage>", report);
			Assert.DoesNotContain("<error></error>", report);

			h.PublicProxy = new WebProxy(Server);
			// The host uses the reserved .test domain, so a 200 can only come through the proxy.
			Assert.Contains("<statuscode>200</statuscode>", Check(h, "=856  40$uhttp://check-url.test/ok\n\n", new string[] { "856" }));
		}
	}
}
