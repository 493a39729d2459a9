/*
 * The certificate pin: an https patch server on 127.0.0.1 is accepted only when the SHA-256 of
 * its certificate equals tls_pin.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pioneer.Launcher.Tests {
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, and Fetch reads it back from LocalEndpoint.
    /// The certificate is loaded from server.pfx in the test output folder.
    /// </summary>
    public sealed class TlsTests : GameFolder {
        readonly X509Certificate2 _cert = new X509Certificate2(Path.Combine(AppContext.BaseDirectory, "server.pfx"), "");
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClientAsync throw, which ends the
        /// ServeManifest loop.
        /// </summary>
        public override void Dispose() { _listener.Stop(); base.Dispose(); }

        // Answers every https request with the manifest until the listener stops.
        async Task ServeManifest() {
            byte[] body = Encoding.UTF8.GetBytes(Json.Write(new Manifest { Version = "9" }));
            while (true) {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                using (client)
                using (var ssl = new SslStream(client.GetStream())) {
                    // Errors are swallowed for each connection, including a handshake the client
                    // aborts over the pin, so the loop goes on to the next connection.
                    try {
                        await ssl.AuthenticateAsServerAsync(_cert);
                        var reader = new StreamReader(ssl);
                        // This reads the request headers up to the blank line that ends them and
                        // ignores them. Connection: close makes each request use a new connection
                        // and handshake.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        await ssl.WriteAsync(head, 0, head.Length);
                        await ssl.WriteAsync(body, 0, body.Length);
                    } catch (Exception) { }
                }
            }
        }

        Task<Manifest> Fetch(string pin) {
            // Config turns host, patch port and UseTls into an https base URI. The pin goes to the
            // Updater constructor that takes one.
            var cfg = new Config { Host = "127.0.0.1", PatchPort = ((IPEndPoint)_listener.LocalEndpoint).Port, UseTls = true, TlsPin = pin };
            return new Updater(cfg.PatchBaseUri, Dir, cfg.TlsPin).FetchManifestAsync(CancellationToken.None);
        }

        [Fact]
        public async Task ServerWhoseCertificateDiffersFromPinIsRefused() {
            _listener.Start();
            // This runs without being awaited until Dispose stops the listener.
            _ = ServeManifest();
            // The correct pin is the lowercase hex SHA-256 of the certificate's raw bytes,
            // computed the same way GameFolder hashes files.
            string pin = Sha(_cert.GetRawCertData());

            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Fetch(new string('0', 64)));
            bool certificateFailure = false;
            // The exception chain is walked because the refusal arrives as an HttpRequestException
            // with the AuthenticationException nested inside it.
            for (Exception e = ex; e != null; e = e.InnerException) certificateFailure |= e is AuthenticationException;
            Assert.True(certificateFailure);

            // The pin is compared after trimming and ignoring case, so surrounding spaces and
            // uppercase hex still match.
            Assert.Equal("9", (await Fetch(" " + pin.ToUpperInvariant() + " ")).Version);
        }
    }
}
