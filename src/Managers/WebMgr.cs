using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace UniversalActivator.Managers
{
    /// <summary>
    /// Talks to the activation server named by the ActivationServer setting.
    /// </summary>
    public static class WebMgr
    {
        public static string ServerAddress { get; set; } = ConfigurationManager.AppSettings["ActivationServer"];

        /// <summary>
        /// The proxy that every request goes through; null uses the system's.
        /// </summary>
        public static WebProxy Proxy { get; set; }

        /// <summary>
        /// True when the last upload was accepted.
        /// </summary>
        public static bool ResultValue { get; private set; }

        /// <summary>
        /// The message of the error the last upload met, or string.Empty.
        /// </summary>
        public static string WebException { get; private set; } = string.Empty;

        private static HttpWebRequest CreateRequest(string pathAndQuery)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(ServerAddress), pathAndQuery));
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            request.Timeout = 15000;
            return request;
        }

        /// <summary>
        /// True when the activation server answers.
        /// </summary>
        public static bool DetermineIfInternetExists()
        {
            try
            {
                using (var response = (HttpWebResponse)CreateRequest("").GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads the whole registration record, from its start, under the device's serial number.
        /// </summary>
        public static void SendFile(Stream record, string serialNumber)
        {
            ResultValue = false;
            WebException = string.Empty;
            try
            {
                var request = CreateRequest("register?serial=" + Uri.EscapeDataString(serialNumber));
                request.Method = "POST";
                request.ContentType = "text/plain";
                record.Position = 0;
                request.ContentLength = record.Length;
                using (Stream body = request.GetRequestStream())
                {
                    record.CopyTo(body);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    ResultValue = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (System.Net.WebException eX)
            {
                WebException = eX.Message;
            }
        }

        /// <summary>
        /// Asks the server to activate the device; its reply is "flag|int|int|string".
        /// </summary>
        public static string Activate(string partOfSerial, string deviceType)
        {
            var request = CreateRequest("activate?serial=" + Uri.EscapeDataString(partOfSerial) + "&type=" + Uri.EscapeDataString(deviceType));
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
