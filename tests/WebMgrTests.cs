using System;
using System.IO;
using System.Net;
using System.Text;
using UniversalActivator.Managers;
using Xunit;

namespace UniversalActivator.Tests
{
    /// <summary>
    /// Runs WebMgr against the stand-in activation server that tests/run starts.
    /// </summary>
    public class WebMgrTests : IDisposable
    {
        private const string NothingListens = "http://127.0.0.1:1/";
        private readonly string _server = WebMgr.ServerAddress;

        public void Dispose()
        {
            WebMgr.ServerAddress = _server;
            WebMgr.Proxy = null;
        }

        [Fact]
        public void CheckIsTrueOnlyWhileTheServerAnswers()
        {
            Assert.True(WebMgr.DetermineIfInternetExists());

            WebMgr.ServerAddress = NothingListens;
            Assert.False(WebMgr.DetermineIfInternetExists());
        }

        [Fact]
        public void ProxyReachesTheServerUntilItIsDropped()
        {
            // Only the proxy can reach a host under .invalid; the stand-in server is the proxy.
            WebMgr.ServerAddress = "http://activation.invalid:" + new Uri(_server).Port + "/";
            WebMgr.Proxy = new WebProxy { Address = new Uri(_server), Credentials = new NetworkCredential { UserName = "user", Password = "secret" } };
            Assert.True(WebMgr.DetermineIfInternetExists());

            WebMgr.Proxy = null;
            Assert.False(WebMgr.DetermineIfInternetExists());
        }

        [Fact]
        public void RecordArrivesWhole()
        {
            string serialNumber = "SN" + Guid.NewGuid().ToString("N");
            string record = "{DTV2}|Ann|Lee|US|Shop|1 Main St|Town|CA|555-0100|90210|ann@example.com|1|2|"
                + ((1L << 3) + (1L << 45)) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Bench Device"));

            // As sendToServer hands it over: written, and left positioned at its end.
            Stream sGenerator = new MemoryStream();
            byte[] strOut = Encoding.ASCII.GetBytes(record);
            sGenerator.Write(strOut, 0, strOut.Length);
            WebMgr.SendFile(sGenerator, serialNumber);

            Assert.True(WebMgr.ResultValue);
            Assert.Equal(string.Empty, WebMgr.WebException);
            using (var client = new WebClient())
            {
                Assert.Equal(record, client.DownloadString(_server + "register?serial=" + serialNumber));
            }
        }

        [Fact]
        public void FailedUploadKeepsTheError()
        {
            WebMgr.ServerAddress = NothingListens;
            WebMgr.SendFile(new MemoryStream(new byte[] { 1 }), "SN1");

            Assert.False(WebMgr.ResultValue);
            Assert.NotEqual(string.Empty, WebMgr.WebException);
        }

        [Fact]
        public void ActivationIsRefused()
        {
            string[] reply = WebMgr.Activate("0000012345", "258").Split('|');

            Assert.Equal(4, reply.Length);
            Assert.Equal("F", reply[0]);
        }
    }
}
