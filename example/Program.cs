using System;
using System.IO;
using check_url;

namespace example
{
	//example source report [fields]: checks the URLs of a MARC file (.mrk for mnemonic text) into an HTML report
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: example source report [fields|all]");
				return 2;
			}

			HTTPClass h = new HTTPClass();
			// Any source not ending in .mrk, in any letter case, is read as binary MARC.
			h.IsMARC = !args[0].ToLower().EndsWith(".mrk");
			h.XSLT_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "check_url.xsl");
			int checkedUrls = 0, lError;
			h.UpdateStatus += delegate { Console.WriteLine("URL " + ++checkedUrls + " checked"); };

			// The fields argument is comma-separated, e.g. "856,500", and defaults to 856.
			if (h.Validate_URLs(args[0], args[1], (args.Length > 2 ? args[2] : "856").Split(','), out lError))
				return 0;
			// Exit code 1 is a failed check and 2 is bad usage.
			Console.WriteLine("error " + lError);
			return 1;
		}
	}
}
