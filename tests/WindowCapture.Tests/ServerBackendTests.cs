/*
 * CannedServer is a loopback HttpListener that answers every request with a settable status and
 * body and records the last path and Authorization header. ServerBackendTests points
 * ServerBackend.BaseUrl at it and checks how CheckLicense and LinkPoll turn HTTP status and error
 * codes into Status values, messages and stored license data. Field initializers save BaseUrl and
 * the license key before the constructor changes them, and Dispose restores and saves them. The
 * LicenseStore collection keeps these tests one at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;
using Status = WindowCapture.Integration.ServerBackend.Status;

namespace WindowCapture.Tests
{
    /// <summary>
    /// Answers every request on 127.0.0.1 with one canned status and body.
    /// </summary>
    sealed class CannedServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// StatusCode and Body are read on the server thread for each request, so a test sets them
        /// before making its call.
        /// </summary>
        public int StatusCode = 200;
        public string Body = "";
        public string LastPath;
        public string LastAuthorization;

        public CannedServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Also gives NoServerIsNetworkError a port with nothing listening on it.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            // Once Dispose closes the listener, GetContext throws and the empty catch ends the
            // thread.
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    LastAuthorization = ctx.Request.Headers["Authorization"];
                    LastPath = ctx.Request.Url.AbsolutePath;
                    byte[] bytes = Encoding.UTF8.GetBytes(Body);
                    ctx.Response.StatusCode = StatusCode;
                    // The length is set before writing, so an empty body still yields a complete
                    // response.
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }
            catch { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    [Collection("LicenseStore")]
    public class ServerBackendTests : IDisposable
    {
        /// <summary>
        /// These initializers run before the constructor body, so they capture the values in place
        /// before the test changes them.
        /// </summary>
        readonly string savedUrl = ServerBackend.BaseUrl;
        readonly string savedKey = LicenseInfo.Instance.Key;
        readonly CannedServer server = new CannedServer();

        public ServerBackendTests()
        {
            ServerBackend.BaseUrl = server.Url;
            LicenseInfo.Instance.Key = "test-key";
        }

        public void Dispose()
        {
            server.Dispose();
            ServerBackend.BaseUrl = savedUrl;
            LicenseInfo.Instance.Key = savedKey;
            // LinkPollKeepsKeyOnlyWhenApproved saves a new key to disk, so the restored key is
            // saved back as well.
            LicenseInfo.Instance.Save();
        }

        /// <summary>
        /// A known error code in the body decides the status even against the HTTP status: 429 with
        /// "maintenance" gives ServiceUnavailable. With no code, or an unknown one, the HTTP status
        /// decides: 403 with "something_new" gives LicenseInvalid.
        /// </summary>
        [Theory]
        [InlineData(400, "license_missing", Status.NoLicense)]
        [InlineData(400, "license_invalid", Status.LicenseInvalid)]
        [InlineData(400, "license_expired", Status.LicenseExpired)]
        [InlineData(400, "device_limit", Status.DeviceLimit)]
        [InlineData(400, "device_busy", Status.DeviceBusy)]
        [InlineData(400, "takeover_limit", Status.TakeoverLimit)]
        [InlineData(400, "quota_exceeded", Status.QuotaExceeded)]
        [InlineData(400, "rate_limited", Status.RateLimited)]
        [InlineData(400, "upstream_unavailable", Status.ServiceUnavailable)]
        [InlineData(429, "maintenance", Status.ServiceUnavailable)]
        [InlineData(409, null, Status.DeviceBusy)]
        [InlineData(401, null, Status.LicenseInvalid)]
        [InlineData(403, "something_new", Status.LicenseInvalid)]
        [InlineData(402, null, Status.QuotaExceeded)]
        [InlineData(429, null, Status.RateLimited)]
        [InlineData(500, null, Status.ServiceUnavailable)]
        public void ErrorCodeOrHttpStatusGivesStatus(int http, string code, Status expected)
        {
            server.StatusCode = http;
            server.Body = code == null ? "" : "{\"error\":\"" + code + "\"}";

            ServerBackend.Result r = ServerBackend.CheckLicense();

            Assert.Equal("/v1/status", server.LastPath);
            Assert.Equal(expected, r.Status);
        }

        [Fact]
        public void ErrorBodyFieldsAreCarriedOver()
        {
            server.StatusCode = 409;
            // The message, retry_after, can_takeover and the nested busy object all go into Result
            // fields.
            server.Body = "{\"error\":\"device_busy\",\"message\":\"Занято\",\"retry_after\":7,\"can_takeover\":true,"
                + "\"busy\":{\"device_label\":\"Ноутбук\",\"idle_seconds\":12,\"free_in_seconds\":30}}";

            ServerBackend.Result r = ServerBackend.CheckLicense();

            Assert.Equal("Занято", r.Message);
            Assert.Equal(7, r.RetryAfterSeconds);
            Assert.True(r.CanTakeover);
            Assert.Equal("Ноутбук", r.BusyDeviceLabel);
            Assert.Equal(12, r.BusyIdleSeconds);
            Assert.Equal(30, r.BusyFreeInSeconds);
        }

        [Fact]
        public void ErrorWithoutMessageGetsDefaultMessage()
        {
            server.StatusCode = 429;
            // An empty message is replaced by a default text for the code.
            server.Body = "{\"error\":\"rate_limited\",\"message\":\"\"}";

            Assert.Equal("Слишком много запросов подряд. Подождите несколько секунд.", ServerBackend.CheckLicense().Message);
        }

        [Fact]
        public void EmptyOkAnswerIsServiceUnavailable()
        {
            // A 200 reply with an empty body counts as ServiceUnavailable, with its own message.
            server.Body = "";

            ServerBackend.Result r = ServerBackend.CheckLicense();

            Assert.Equal(Status.ServiceUnavailable, r.Status);
            Assert.Equal("Сервис вернул непонятный ответ. Попробуйте ещё раз.", r.Message);
        }

        [Fact]
        public void NoServerIsNetworkError()
        {
            // Connecting to a port with nothing listening gives NetworkError in the result.
            ServerBackend.BaseUrl = "http://127.0.0.1:" + CannedServer.FreePort();

            Assert.Equal(Status.NetworkError, ServerBackend.CheckLicense().Status);
        }

        [Fact]
        public void LinkPollKeepsKeyOnlyWhenApproved()
        {
            // A pending answer leaves the stored key unchanged, even though the reply contains a
            // key.
            server.Body = "{\"state\":\"pending\",\"key\":\"new-key\"}";
            ServerBackend.Result pending = ServerBackend.LinkPoll("dev");
            Assert.Equal("/v1/link/poll", server.LastPath);
            Assert.Equal("pending", pending.LinkState);
            Assert.Equal("test-key", LicenseInfo.Instance.Key);

            // An approved answer stores the key in memory and on disk. Quota 3 of 40 gives
            // QuotaLeft 37.
            server.Body = "{\"state\":\"approved\",\"key\":\"new-key\",\"quota\":{\"used\":3,\"limit\":40}}";
            ServerBackend.Result approved = ServerBackend.LinkPoll("dev");
            Assert.True(approved.Ok);
            Assert.Equal("new-key", LicenseInfo.Instance.Key);
            Assert.Equal("new-key", LicenseInfo.Load().Key);
            Assert.Equal(37, LicenseInfo.Instance.QuotaLeft);
        }
    }
}
