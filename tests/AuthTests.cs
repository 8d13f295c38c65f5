/*
 * Checks against the shared server fixture that authorization is enforced before an operation
 * runs. The first test sends three bad credential sets and expects 401 each time. It then deletes
 * the file with the default credentials. The second test shows that base64 CustomName and
 * CustomPassword headers decide access over the basic credentials, both to grant and to refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class AuthTests
    {
        private readonly ServerFixture _server;

        public AuthTests(ServerFixture server) { _server = server; }

        [Fact]
        public void WrongPasswordOrUnknownUserGets401AndTheOperationDoesNotRun()
        {
            string template = Path.Combine(_server.Run, "config/templates/keep.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(template));
            File.WriteAllText(template, "keep");

            Assert.Equal(HttpStatusCode.Unauthorized, Client.Call("DELETE", "/Template/keep.txt", out _, ServerFixture.User, "pw"));
            Assert.Equal(HttpStatusCode.Unauthorized, Client.Call("DELETE", "/Template/keep.txt", out _, "nobody", ServerFixture.Password));
            Assert.Equal(HttpStatusCode.Unauthorized, Client.Call("GET", "/Template", out _, ServerFixture.User, "pw:2"));
            // The file still being there proves that the refused DELETE calls never ran.
            Assert.True(File.Exists(template));
            Assert.Equal(HttpStatusCode.OK, Client.Call("DELETE", "/Template/keep.txt", out _));
            Assert.False(File.Exists(template));
        }

        [Fact]
        public void CustomHeadersTakeThePlaceOfTheBasicCredentials()
        {
            var headers = new Dictionary<string, string>
            {
                ["CustomName"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(ServerFixture.User)),
                ["CustomPassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(ServerFixture.Password)),
            };
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Version", out _, "x", "y", headers: headers));
            headers["CustomPassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, Client.Call("GET", "/Version", out _, ServerFixture.User, ServerFixture.Password, headers: headers));
        }
    }
}
