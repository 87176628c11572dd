using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace C1LaunchUrl
{
    class C1LaunchUrl
    {

        /// <summary>
        /// Every argument is handled in the order given: "-debug" and "-test" act as switches, and
        /// anything else is a URL.
        /// </summary>
        static void Main(string[] args)
        {
            bool testQuery = false;
            bool canContinue = true;

            string lcarg;

            // With no arguments only the usage box is shown and nothing is launched.
            if (args.Length == 0)
            {
                // no arguments, display usage message.
                Usage();
                return;
            }

            // go through arguments
            // break on '-debug'
            // if '-test' encountered, don't actually launch the URL unless it passes a test (must return HttpStatusCode.OK or HttpStatusCode.Found)
            // if no '-test' encountered, just launch the URL

            foreach (string arg in args)
            {
                // The options match in any case, so "-DEBUG" works. The URL itself is passed on as
                // typed, not lowered.
                lcarg = arg.ToLower();
                if (lcarg == "-debug")
                {
                    System.Diagnostics.Debugger.Break();
                    continue;
                }
                else if (lcarg == "-test")
                {
                    // "-test" is never reset. It applies to every URL after it, while URLs before
                    // it are launched untested.
                    testQuery = true;
                    continue;
                }

                if (testQuery)
                {
                    canContinue = TestUrl(arg);
                }
                else
                    canContinue = true;

                if (canContinue)
                {
                    // Nothing catches an exception here, so a URL that fails to start ends the run
                    // and later arguments are not launched.
                    System.Diagnostics.Process.Start(arg);
                }

            }
        }

        /// <summary>
        /// Tests URL using HttpWebRequest.
        /// It is a test against 'Http.StatusCode == HttpStatusCode.OK' or 'HttpStatusCode.Found'.
        /// </summary>
        /// <param name="queryUrl">String with URL to test</param>
        /// <returns>true if the HttpRequest comes back with 
        /// HttpStatusCode.OK or HttpStatusCode.Found.  False otherwise.
        /// </returns>
        static private bool TestUrl(string queryUrl)
        {
            bool success = false;
            HttpWebResponse httpResp = null;
            try
            {
                // A URL that is not absolute throws UriFormatException. A 4xx or 5xx status makes
                // GetResponse throw WebException. Both end in the catch and return false.
                Uri requestUri = new Uri(queryUrl);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                httpResp = request.GetResponse() as HttpWebResponse;
                if (httpResp != null)
                {
                    // HttpWebRequest follows redirects by default, so this is usually the status
                    // of the final page.
                    if (httpResp.StatusCode == HttpStatusCode.OK || httpResp.StatusCode == HttpStatusCode.Found)
                        success = true;

                    httpResp.Close();
                    // The field is cleared so the finally block does not close the response a
                    // second time.
                    httpResp = null;
                }
            }
            catch
            {
                success = false;
            }
            finally
            {
                if (httpResp != null)
                    httpResp.Close();
            }

            return success;
        }

        /// <summary>
        /// Displays usage on MessageBox
        /// </summary>
        static private void Usage()
        {
            string asmVersion = Assembly.GetExecutingAssembly().FullName.Split(",=".ToCharArray())[2];
            string usage = "C1LaunchUrl [-test] url-to-launch\r\n\r\n(Version: " + asmVersion + ")\r\n\r\nLaunches the specified URL with the default browser.\r\n-test     if specified, the URL is tested for availability.  If not available\r\n          no attempt is made to launch the browser with the url.";

            MessageBox.Show(usage);
        }
    }
}
