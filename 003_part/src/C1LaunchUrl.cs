/*
 * Opens each URL argument with the system's default handler, optionally first checking that it
 * answers with HTTP 200. Arguments are handled left to right, so -test affects only the URLs after
 * it. With no arguments, a usage box is shown and nothing is launched.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace C1LaunchUrl
{
	class C1LaunchUrl
	{
		static void Main(string[] args)
		{
			bool test = false;
			bool result = true;
			
			if (args.Length == 0)
				Usage();

			foreach (string arg in args)
			{
				string lower = arg.ToLower();
				if (lower == "-debug")
				{
					// Stops here only when this argument is reached.
					Debugger.Break();
				} 
				else if (lower == "-test")
				{
					test = true;
				}
				else
				{
					if (test)
					{
						// The tagged form is tried first, and the bare URL is requested only if
						// that fails.
						result = TestUrl(arg + "?track=false");
						if (!result)
							result = TestUrl(arg);
					}
					else
                        result = true;
	
					if (result)
					{
						Process.Start(arg);
					}
 				}
			}
		}

		static bool TestUrl(string queryUrl)
		{
			bool result = false;
			HttpWebResponse response = null;

			try
			{
				Uri   target = new Uri(queryUrl);
				HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(target); 
				response = httpReq.GetResponse() as HttpWebResponse;  

				if (response != null)
				{
					if (response.StatusCode == HttpStatusCode.OK)
						result = true;

					response.Close();
					response = null;
				}
            
			}
			catch
			{
				// Malformed URIs, network failures and error statuses that GetResponse throws as
				// WebException all count as unavailable.
				result = false;
			}
			finally
			{
				if (response != null)
					response.Close();
			}

			return result;
		}

		static void Usage()
		{
			String version = Assembly.GetExecutingAssembly().FullName.Split(",=".ToCharArray())[2];
			string msg = "C1LaunchUrl [-test] url-to-launch\r\n\r\n(Version: " + version + ")\r\n\r\n" + 
					     "Launches the specified URL with the default browser.\r\n" + 
						 "-test     if specified, the URL is tested for availability.  If not available\r\n          no attempt is made to launch the browser with the url.";

			MessageBox.Show(msg);
		}
	}
}
