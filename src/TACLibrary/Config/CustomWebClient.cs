/*
 * Gives a WebClient a fixed per-request timeout, and adds a helper that starts an asynchronous
 * string download and blocks the caller until it finishes, fails or runs past a wall-clock limit.
 * The helper attaches a completion handler, starts the download, polls a wait handle, and removes
 * the handler again whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace TACLibrary.Config
{
    public class CustomWebClient : WebClient
    {
        /// <summary>
        /// Milliseconds, applied to each request this client creates.
        /// </summary>
        private readonly int _timeout;

        public CustomWebClient(int timeout)
        {
            _timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest webRequest = base.GetWebRequest(address);
            if (webRequest != null)
            {
                webRequest.Timeout = _timeout;

                HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
                if (httpWebRequest != null)
                {
                    // Timeout covers getting the response, while ReadWriteTimeout also limits each
                    // read or write on the response stream, so a stalled body fails too.
                    httpWebRequest.ReadWriteTimeout = _timeout;
                }
            }

            return webRequest;
        }

        /// <summary>
        /// Blocks until the download ends. If webClient is a CustomWebClient, its per-request
        /// limits apply as well as this overall timeout.
        /// </summary>
        public static string DownloadString(WebClient webClient, Uri address, int timeout)
        {
            bool completed = false;

            var waitHandle = new ManualResetEvent(false);
            string result = null;
            Exception error = null;
            DownloadStringCompletedEventHandler handler = (sender, e) =>
            {
                // A cancelled completion, raised after the CancelAsync below, leaves completed
                // false and does not signal the handle.
                if (!e.Cancelled)
                {
                    if (e.Error != null)
                    {
                        error = e.Error;
                    }
                    else
                    {
                        result = e.Result;
                    }

                    completed = true;
                    waitHandle.Set();
                }
            };

            webClient.DownloadStringCompleted += handler;
            try
            {
                webClient.DownloadStringAsync(address);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                while (!completed)
                {
                    // Waits in 250 ms slices so elapsed time is checked even if the handle is
                    // never set. With a timeout of 1000, the throw happens on the first check past
                    // 1000 ms, about 1000 to 1250 ms in.
                    waitHandle.WaitOne(250);
                    if (stopWatch.ElapsedMilliseconds > timeout)
                    {
                        webClient.CancelAsync();
                        throw new Exception("web request timed out");
                    }
                }

                stopWatch.Stop();

                if (error != null)
                {
                    throw error;
                }

                return result;
            }
            finally
            {
                // Runs on success, timeout and error alike, so the client does not keep this
                // handler for later downloads.
                waitHandle.Dispose();
                webClient.DownloadStringCompleted -= handler;
            }
        }
    }
}
