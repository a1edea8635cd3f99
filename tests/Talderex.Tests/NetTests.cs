/*
 * Tests for Talderex.Net: a SnowTcpServer hosting EchoToken answers a StapsClient, and a raw
 * socket checks how the server answers a hello it does not accept. xUnit creates a new NetTests
 * object for each test, so each test gets its own server, started on a free port in the
 * constructor and stopped in Dispose.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Talderex.Net;
using Xunit;

namespace Talderex.Tests
{
    // Answers a Select with the request's table header and its body reversed; "fail" makes the handler throw.
    public class EchoToken : StapsToken
    {
        /// <summary>
        /// Filled for each request; an exception thrown here reaches the client as an Error status
        /// carrying its message.
        /// </summary>
        protected override void OnLoad()
        {
            if (Request.Headers["table"] == "fail") throw new InvalidOperationException("no table");
            Response.Headers["method"] = Request.Method.ToString();
            Response.Headers["table"] = Request.Headers["table"];
            // Reads from the current position to the end of the request body.
            var body = Request.Body.Read((int)(Request.Body.Length - Request.Body.Position));
            Array.Reverse(body);
            Response.Body.Write(body, 0, body.Length);
        }
    }

    public class NetTests : IDisposable
    {
        SnowTcpServer<EchoToken> server = new SnowTcpServer<EchoToken>();

        public NetTests()
        {
            // Port 0 lets the system pick a free port; the clients read it back from
            // LocalEndPoint.
            server.Start("127.0.0.1", 0);
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void Staps_call_answered_by_stap_server()
        {
            var client = new StapsClient("127.0.0.1", server.LocalEndPoint.Port);
            // Two requests go over the same client, and each response must carry that request's
            // own table header.
            for (int i = 0; i < 2; i++)
            {
                client.Request(StapRequestMethodEnum.Select);
                client.Headers["table"] = "goods" + i;
                client.Body.Write(new byte[] { 1, 2, 3 }, 0, 3);
                var resp = client.GetResponse();
                Assert.Equal(StapResponseStatusEnum.OK, resp.Status);
                Assert.Equal("Select", resp.Headers["method"]);
                Assert.Equal("goods" + i, resp.Headers["table"]);
                Assert.Equal(new byte[] { 3, 2, 1 }, resp.Body.Read(3));
            }

            // Table "fail" makes EchoToken throw, which comes back as Error with the exception's
            // message.
            client.Request(StapRequestMethodEnum.Modify);
            client.Headers["table"] = "fail";
            var err = client.GetResponse();
            Assert.Equal(StapResponseStatusEnum.Error, err.Status);
            Assert.Equal("no table", err.ErrorMessage);
            client.Close();
        }

        [Fact]
        public void Spe_hello_with_other_version_is_refused()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect("127.0.0.1", server.LocalEndPoint.Port);
                var stream = new NetworkStream(socket);
                // The raw frame bytes and the four-byte reply are fixed by the protocol, so any
                // change to its framing on either side breaks this test.
                stream.Write(new byte[] { 0xAA, 6, 4, 0, 1, 1, 2, 0 }, 0, 8);
                Assert.Equal(new byte[] { 0xAA, 6, 1, 0 }, stream.Read(4));
                Assert.Equal("协议版本协商失败。", stream.ReadString());
            }
        }
    }
}
