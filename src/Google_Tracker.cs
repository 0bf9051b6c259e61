/*
 * Sends Google Analytics Measurement Protocol hits over HTTP POST. Each public tracking method
 * takes a fresh parameter dictionary from BaseValues, adds its hit-specific keys and passes it to
 * PostData. PostData encodes the dictionary with GetDataString and uploads it in the background,
 * sending the UserAgent captured in the constructor. Failures are reported to the optional
 * faultAction callback rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Web;
using System.Net;
using System.IO;

namespace HC_Google
{
    public class GoogleTracker
    {
        private string googleURL = "http://www.google-analytics.com/collect";
        /// <summary>
        /// Sent as the "v" parameter on every hit.
        /// </summary>
        private string googleVersion = "1";
        private string googleTrackingID = "UA-XXXX-Y";
        private string googleClientID = "555";
        public string UserAgent { get; set; } = "";

        /// <summary>
        /// WebBrowser is an ActiveX control, so constructing this class needs an STA thread, such
        /// as a WinForms UI thread.
        /// </summary>
        public GoogleTracker(string trackingID, string clientID)
        {
            googleTrackingID = trackingID;
            googleClientID = clientID;

            // The script writes navigator.userAgent into the page, so after InvokeScript the
            // document text is this script followed by the agent string.
            string script = "<script type='text/javascript'>function getUserAgent(){document.write(navigator.userAgent)}</script>";
            WebBrowser wb = new WebBrowser() { Url = new Uri("about:blank") };
            wb.Document.Write(script);
            wb.Document.InvokeScript("getUserAgent");
            // This relies on DocumentText starting with the exact script text; if the text is
            // shorter than the script, Substring throws ArgumentOutOfRangeException.
            string result = wb.DocumentText.Substring(script.Length);
            // On machines that report a battery, "Windows NT" in the agent becomes "Windows
            // Phone"; machines reporting NoSystemBattery keep the browser's string unchanged.
            if (SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery) result = result.Replace("Windows NT", "Windows Phone");
            UserAgent = result;
        }

        public void TrackEvent(string category, string action, string label, string value, Action<Exception> faultAction = null)
        {
            // BaseValues builds a new dictionary on each read, so hits never share state, but Add
            // throws on duplicates, so the keys added here must differ from v, tid, cid, ul and
            // sr.
            var values = BaseValues;
            values.Add("t", "event");
            values.Add("ec", category);
            values.Add("ea", action);
            // A null label or value leaves el or ev out entirely; the other methods add their
            // arguments even when they are null.
            if (label != null) values.Add("el", label);
            if (value != null) values.Add("ev", value);
            PostData(values, faultAction);
        }

        public void TrackPage(string hostname, string page, string title, Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("t", "pageview");
            values.Add("dh", hostname);
            values.Add("dp", page);
            values.Add("dt", title);
            PostData(values, faultAction);
        }

        public void EcommerceTransaction(string id, string affiliation, string revenue, string shipping, string tax, string currency, Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("t", "transaction");
            values.Add("ti", id);
            values.Add("ta", affiliation);
            values.Add("tr", revenue);
            values.Add("ts", shipping);
            values.Add("tt", tax);
            values.Add("cu", currency);
            PostData(values, faultAction);
        }

        public void EcommerceItem(string id, string name, string price, string quantity, string code, string category, string currency, Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("t", "item");
            values.Add("ti", id);
            values.Add("in", name);
            values.Add("ip", price);
            values.Add("iq", quantity);
            values.Add("ic", code);
            values.Add("iv", category);
            values.Add("cu", currency);
            PostData(values, faultAction);
        }

        public void TrackSocial(string action, string network, string target, Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("t", "social");
            values.Add("sa", action);
            values.Add("sn", network);
            values.Add("st", target);
            PostData(values, faultAction);
        }

        public void TrackException(string description, bool fatal, Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("t", "exception");
            values.Add("exd", description);
            // The fatal flag is sent as "1" or "0".
            values.Add("exf", fatal ? "1" : "0");
            PostData(values, faultAction);
        }

        public void StartSection(Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            // Only the session-control key is added, with no "t" hit type.
            values.Add("sc", "start");
            PostData(values, faultAction);
        }

        public void EndSection(Action<Exception> faultAction = null)
        {
            var values = BaseValues;
            values.Add("sc", "end");
            PostData(values, faultAction);
        }


        private Dictionary<string, string> BaseValues
        {
            get
            {
                // Takes the bounds of the widest screen; with a 1920x1080 and a 2560x1440 display,
                // sr becomes "2560x1440".
                Rectangle screenResolution = Screen.AllScreens.Select(s => s.Bounds).OrderBy(b => b.Width).Last();

                // The ul value is the UI culture name, e.g. "en-US".
                return new Dictionary<string, string>() { { "v", googleVersion }, { "tid", googleTrackingID }, { "cid", googleClientID }, { "ul", CultureInfo.CurrentUICulture.Name }, { "sr", screenResolution.Width.ToString() + "x" + screenResolution.Height.ToString() } };
            }
        }

        public string GetDataString(Dictionary<string, string> values)
        {
            // Folds the pairs into "&key=value" segments, URL-encoding only the values, then trims
            // the leading "&". For example, {v:1, t:event} gives "v=1&t=event". A null value
            // encodes to an empty string, giving "key=".
            return values.Aggregate(
                "",
                (data, next) => string.Format(
                    "{0}&{1}={2}",
                    data,
                    next.Key,
                    HttpUtility.UrlEncode(next.Value)
                )
            ).TrimStart('&');
        }

        /// <summary>
        /// Always returns true; the outcome reaches the caller only through faultAction.
        /// </summary>
        private bool PostData(Dictionary<string, string> values, Action<Exception> faultAction = null)
        {
            string dataString = GetDataString(values);
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                    // The handler is attached before the upload starts, so asynchronous errors,
                    // such as network failures, reach faultAction; with no callback they are
                    // ignored.
                    client.UploadStringCompleted += (sender, e) => { if (e.Error != null) faultAction?.Invoke(e.Error); };
                    client.UploadStringAsync(
                        new Uri(googleURL),
                        "POST",
                        dataString
                    );
                }
            }
            catch (Exception e)
            {
                // Catches failures raised while starting the upload, before any asynchronous work
                // begins.
                faultAction?.Invoke(e);
            }
            return true;
        }

        /// <summary>
        /// Blocks until the server answers and turns any non-200 status into an HttpException
        /// passed to faultAction.
        /// </summary>
        private bool PostDataSync(Dictionary<string, string> values, Action<Exception> faultAction = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(googleURL);
            request.Method = "POST";
            string dataString = GetDataString(values);
            // The length is the UTF-8 byte count, which matches what StreamWriter writes, since it
            // defaults to UTF-8 without a BOM.
            request.ContentLength = Encoding.UTF8.GetByteCount(dataString);
            // Writing the body sits outside the try block, so connection errors here go to the
            // caller rather than to faultAction.
            using (var stream = new StreamWriter(request.GetRequestStream()))
            {
                stream.Write(dataString);
            }
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new HttpException((int)response.StatusCode, "Google Analytics tracking did not return OK 200");
                }
            }
            catch (Exception e)
            {
                faultAction?.Invoke(e);
            }
            return true;
        }
    }
}
