/*
 * Reads a record file, pulls http and https URLs from chosen fields of each record, requests each
 * URL and writes an XML report of the results. Validate_URLs can first run the source through the
 * mengine60 engine into a temp file, then groups lines into records, pairs each URL with its
 * record's title, and only after all parsing calls HTTPRequest_URL on each pair. Each result is
 * written as an escaped record element below a header from Generate_Header, and UpdateStatus fires
 * once per URL. Abort_Process is checked only while lines are read.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using mengine60;

namespace check_url
{
    public delegate void ProcessedRecord(object sender, EventArgs e);

	public class HTTPClass
	{
		public enum REPORT_TYPE {HTML = 12,XML = 121};
		private REPORT_TYPE preportType = REPORT_TYPE.HTML;
		private bool pAbort_Process = false;
		private string psXSLT = "";
		private string pMARC_Title = "245";
		private bool pIsMARC = true;
		private int pTimeout = 25000;
		private System.Net.WebProxy pProxy = null;

		/// <summary>
		/// Positive codes reported through lError; engine failures come back as the negated engine
		/// error, so they are negative.
		/// </summary>
		public const int NULLFIELDS = 1;
		public const int ZEROFIELDS = 2;
		public const int UNDEFINED_FILE = 3;
        public const int UNDEFINED = 99;

        const string RegexPattern = "(http|https)://.*[^ $]";

        public event ProcessedRecord UpdateStatus;
		
		public HTTPClass()
		{
			// This sets the certificate policy for the whole process, so it affects every web
			// request in the application, not only this class's.
			ServicePointManager.CertificatePolicy = new AcceptAllCertificatePolicy();
		}

		public REPORT_TYPE reportType
		{
			set {preportType = value;}
			get {return preportType;}
		}
		 
        public System.Net.WebProxy PublicProxy
        {
            set { pProxy = value; }
            get { return pProxy; }
        }

		public bool Abort_Process
		{
			set{pAbort_Process = value;}
			get{return pAbort_Process;}
		}

		public string XSLT_PATH
		{
			set{psXSLT = value;}
			get{return psXSLT;}
		}

		public string MARC_Title
		{
			set{pMARC_Title = value;}
			get{return pMARC_Title;}
		}

		public bool IsMARC
		{
			set{pIsMARC = value;}
			get{return pIsMARC;}
		}

		public int Timeout
		{
			get{return pTimeout;}
			set{pTimeout = value;}
		}
		
		/// <summary>
		/// Being a struct, it is copied on assignment and boxed when added to an ArrayList, which
		/// is why HTTPRequest_URL takes it by ref.
		/// </summary>
		public struct url_pair
		{
			internal string title;
			internal string url;
			internal string statuscode;
			internal string statusmessage;
			internal string lastmod;
			internal string contentlength;
			internal string error;
			
		};


        protected virtual void SendEvent(EventArgs e)
        {
            if (UpdateStatus != null)
                UpdateStatus(this, e);
        }

		public bool Validate_URLs(string sSource, string sDest, string[] fields, out int lError)
		{
			url_pair utype;
			utype = new url_pair();

			int lEngineError = 0;

			lError = 0;
				
			string source_file = sSource;
			string tempFile = Path.GetTempFileName();
			mengine60.mengine60 engine = new mengine60.mengine60();

			//file Validation
			if (sDest.Trim().Length == 0)
			{
				lError = UNDEFINED_FILE;
				return false;
			}

			// ReadMarc returning 0 means failure; the converted text then becomes the file that is
			// scanned, with lines starting "=" and a tag.
			if (IsMARC == true)
			{
                //Convert the MARC file through the engine to check the structure
                if (engine.ReadMarc(ref sSource, ref tempFile, out lEngineError, 4) == 0)
                {
                    lError = -lEngineError;
                    return false;
                }

                source_file = tempFile;
			}


			//field check
			if (fields == null)
			{
				lError = NULLFIELDS;
				return false;
			}
			
			if (fields.Length == 0)
			{
				lError = ZEROFIELDS;
				return false;
			}

			ArrayList masterlist = new ArrayList();

			
			StreamReader sr = new StreamReader(source_file, System.Text.Encoding.UTF8);
			string line = "";
			string Title = "";
			ArrayList templist = new ArrayList();
			while (sr.Peek() > -1)
			{
				if (Abort_Process)
					return false;
					
				line = sr.ReadLine();
				
				//Separator..record created
				if ((line.Length == 0) || (sr.Peek() == -1))
				{
					if (Title.Trim() == "")
						Title = "undefined";

					for (int i = 0; i < templist.Count; i++)
					{
						utype.title = Title;
						utype.url = (string)templist[i];
                        masterlist.Add(utype);
					}

					templist.Clear();
					Title = "";
				}
				else
				{
					//Lookup stuff here
					if (fields[0].ToLower() != "all")
					{
						//find the data fields selected
						for (int i = 0; i < fields.Length; i++)	
						{
							if (line.StartsWith("=" + fields[i]))
							{
								
								Regex r = new Regex(RegexPattern);
								foreach (Match match in r.Matches(line))
								{
									string s = match.Value;
									if (s.IndexOf(" ") > -1)
										s = s.Substring(0, s.IndexOf(" "));

									if (s.IndexOf("$") > -1)
										s = s.Substring(0, s.IndexOf("$"));

									templist.Add(s);
								}

								break;
							}
						}
					}
					else
					{
						
						Regex r = new Regex(RegexPattern);
						foreach (Match match in r.Matches(line))
						{
							string s = match.Value;
							if (s.IndexOf(" ") > -1)
								s = s.Substring(0, s.IndexOf(" "));

							if (s.IndexOf("$") > -1)
								s = s.Substring(0, s.IndexOf("$"));

							templist.Add(s);
						}
					}

					// Four characters are compared, so only a three-character MARC_Title can
					// match. For "=245  10$aTitle", tag 245 is 10 or more and Substring(10) gives
					// "Title"; tags under 10 take everything after position 4, trimmed.
					if (line.Length > 3 && line.Substring(0,4) == "="+MARC_Title)
					{
						int titleTag = -1;

						if (Int32.TryParse(MARC_Title, out titleTag))
						{
							if (titleTag < 10)
								Title = line.Substring(4).Trim();
							else
								Title = line.Substring(10);
						}
						else
						{
							Title = line.Substring(10);
						}

					}


				}
			} //while loop

			sr.Close();

			// Overwrites any existing file, writing UTF-8 without a byte order mark.
			StreamWriter sw = new StreamWriter(sDest, false, new UTF8Encoding(false)); 
			//load the header
			string sReportHeader = Generate_Header(this.reportType, this.XSLT_PATH);
			sw.WriteLine(sReportHeader);

			string sRecord = "";
			//loop through the urls located
			for (int i = 0; i < masterlist.Count; i++)
			{
				utype = (url_pair)masterlist[i];
				// Fields the request never sets stay null; Normalize turns them into empty text,
				// and the unescaped ones concatenate as empty.
				HTTPRequest_URL(ref utype);
	
				sRecord = "<record>\n<title>" + Normalize(utype.title) + "</title>\n<url>" + 
							Normalize(utype.url) + "</url>\n<statuscode>" + utype.statuscode +
							"</statuscode>\n<statusmessage>" + Normalize(utype.statusmessage) +
							"</statusmessage>\n<lastmodified>" + utype.lastmod + "</lastmodified>\n<contentlength>" +
							utype.contentlength + "</contentlength>\n<error>" + Normalize(utype.error) + "</error>\n</record>\n";
						
				sw.WriteLine(sRecord);
				// One event per URL, raised after its record is written.
				SendEvent(new EventArgs());
				

			}
			
			// Closes the root element opened by Generate_Header.
			sw.WriteLine("</url_validate>");
			sw.Close();
			
			if (File.Exists(tempFile))
				File.Delete(tempFile);

			return true;
		}

		/// <summary>
		/// Never throws: a WebException with a response yields the numeric HTTP code, such as
		/// "404", while one without a response stores the status name, such as "Timeout", and any
		/// other exception only sets error.
		/// </summary>
		internal void HTTPRequest_URL(ref url_pair ptype)
		{
			System.Net.HttpWebRequest hReq;
			System.Net.HttpWebResponse hResp = null;

			try
			{
				
				//GetURL
                System.Net.CookieContainer sessionCookie = new System.Net.CookieContainer();

				hReq = (System.Net.HttpWebRequest)HttpWebRequest.Create(ptype.url);
	
				/* Handle the proxy... */
				if (PublicProxy != null)
					hReq.Proxy = PublicProxy;
	
				/* Handle the cookie for the session... */
				hReq.CookieContainer = sessionCookie;
				hReq.Timeout = Timeout;
				hReq.UserAgent = "MarcEdit 6_1 (MarcEdit 6.1 Web Client"; 
				hReq.KeepAlive = false;
				hReq.AllowAutoRedirect = true;
				// Redirect chains longer than four end in a WebException handled below.
				hReq.MaximumAutomaticRedirections = 4;
				hReq.AutomaticDecompression = System.Net.DecompressionMethods.Deflate;
				hResp = (System.Net.HttpWebResponse)hReq.GetResponse();

				
				hResp.Close();

				ptype.statuscode = Convert.ToInt32(hResp.StatusCode).ToString();
				ptype.statusmessage = hResp.StatusDescription;
				ptype.lastmod = hResp.LastModified.ToString();
				ptype.contentlength = hResp.ContentLength.ToString();
			}
			catch (WebException webEx)
			{
				if (webEx.Status != System.Net.WebExceptionStatus.Success)
				{
					if (webEx.Response != null)
						ptype.statuscode = Convert.ToInt32(((HttpWebResponse)webEx.Response).StatusCode).ToString();
					else
						ptype.statuscode = webEx.Status.ToString();

					if (webEx.Response != null)
						ptype.statusmessage = ((HttpWebResponse)webEx.Response).StatusDescription;
					else
						ptype.statusmessage = "";
					ptype.error = webEx.Message;
				}
				else
					ptype.error = webEx.ToString();
			}
			catch (Exception ex)
			{
				ptype.error = ex.Message;
			}
		}

		/// <summary>
		/// The ampersand is replaced first so the entities added afterwards are not escaped again;
		/// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c", and null becomes empty.
		/// </summary>
		private string Normalize(string s)
		{
			if (s == null)
			{
				s = "";
				return s;
			}

			//go through and remove ampersands
			s = s.Replace("&", "&amp;");

			//quotations
			s = s.Replace("\"", "&quot;");

			//greater then/less then
			s = s.Replace(">", "&gt;");
			s = s.Replace("<", "&lt;");

			return s;
		}

		/// <summary>
		/// HTML adds a stylesheet instruction pointing at sXSLT, and XML leaves it out; the root
		/// element is left open for the records.
		/// </summary>
		private string Generate_Header(REPORT_TYPE r, string sXSLT)
		{
			string sReportHeader = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n";
			switch(r)
			{
				case REPORT_TYPE.HTML:
					sReportHeader += "<?xml-stylesheet type=\"text/xsl\" href=\"" + sXSLT + "\" ?>\n";
					break;					
				case REPORT_TYPE.XML:
					break;
			}

			sReportHeader += "<url_validate>\n";

			return sReportHeader;
		}
    }

    class AcceptAllCertificatePolicy : System.Net.ICertificatePolicy
    {
		public AcceptAllCertificatePolicy()
		{
		}

		public bool CheckValidationResult(ServicePoint sPoint, X509Certificate cert,
			WebRequest wRequest, int certProb)
		{
			// A certificate is accepted only when no problem code is reported.
			return certProb == 0;
		} 
	}
}
