/*
 * Tests the get-in-touch form whose send command mails the typed letter. The success test makes a
 * self-signed certificate with openssl, starts a local aiosmtpd server with TLS on a free port,
 * points the app at it through SMTP_HOST and SMTP_PORT, and reads the stored message from the
 * server's Mailbox directory. The other tests cover a port with no server, no network, an empty
 * field and a malformed address, each checked through the toast or alert the app shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using GalreVo.ViewModels;
using Plugin.Connectivity;
using Xunit;

namespace GalreVo.Tests
{
    public class MailTests : AppTest
    {
        /// <summary>
        /// The form's view model is the binding context of the root page of the navigation stack.
        /// </summary>
        private AdapterScanViewModel Main => (AdapterScanViewModel)Navigation.NavigationStack[0].BindingContext;

        private void Type(string name, string email, string contact = "555-0100", string message = "Please send the catalogue.")
        {
            Main.GetInTouchCommand.Execute(null);
            Main.Name = name;
            Main.EmailID = email;
            Main.ContactDetail = contact;
            Main.MessageText = message;
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick a free port, which is read back and
        /// released again.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string file, string arguments, string directory)
        {
            // Standard error is redirected and read to the end before WaitForExit, so a full pipe
            // cannot stall the child; a non-zero exit code fails the test.
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, RedirectStandardError = true });
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void ValidLetterIsSentOverSmtp()
        {
            var directory = Directory.CreateTempSubdirectory("mail").FullName;
            // Writes key.pem and cert.pem into the temporary directory: an unencrypted key and a
            // two-day self-signed certificate for localhost, with the name also in subjectAltName.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost", directory);
            var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(directory, "cert.pem")));
            var port = FreePort();
            using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m aiosmtpd -n -l 127.0.0.1:{port} --tlscert cert.pem --tlskey key.pem -c aiosmtpd.handlers.Mailbox {directory}/box")
                { WorkingDirectory = directory });
            // Tries to connect until the server listens; a SocketException counts as not ready
            // yet.
            Eventually(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            Environment.SetEnvironmentVariable("SMTP_HOST", "localhost");
            Environment.SetEnvironmentVariable("SMTP_PORT", port.ToString());
#pragma warning disable SYSLIB0014
            // Certificate validation passes only a certificate whose hash equals the generated
            // certificate's thumbprint; the callback is process-wide, so the finally block resets
            // it.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert != null && cert.GetCertHashString() == certificate.Thumbprint;
#pragma warning restore SYSLIB0014
            try
            {
                // The name holds <, ', > and &, which must arrive HTML-escaped in the body.
                Type("Ann <O'Neil> & Co", "ann@example.com");
                Main.SendMailCommand.Execute(null);

                Eventually(() => Toasted("Success"));
                Assert.Equal(string.Empty, Main.Name);
                Assert.Equal(string.Empty, Main.MessageText);
                // The Mailbox handler keeps each message as a file in box/new; Single requires
                // exactly one delivered letter.
                var letter = File.ReadAllText(Directory.GetFiles(Path.Combine(directory, "box", "new")).Single());
                Assert.Contains("Subject: Request Information letter", letter);
                Assert.Contains("Name : Ann &lt;O&#39;Neil&gt; &amp; Co", Body(letter));
            }
            finally
            {
                server.Kill();
#pragma warning disable SYSLIB0014
                ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
            }
        }

        /// <summary>The letter's body, decoded from its transfer encoding.</summary>
        private static string Body(string letter)
        {
            // Headers end at the first blank line, found as "\n\n"; the body is everything after
            // those two characters.
            var body = letter.Substring(letter.IndexOf("\n\n", StringComparison.Ordinal) + 2);
            if (letter.Contains("Content-Transfer-Encoding: base64")) return Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim()));
            if (!letter.Contains("Content-Transfer-Encoding: quoted-printable")) return body;
            // Quoted-printable: soft breaks ("=" at a line end) are removed first, then each "=XX"
            // with uppercase hex becomes that character, so "=3D" becomes "=".
            body = Regex.Replace(body, "=\r?\n", "");
            return Regex.Replace(body, "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        [Fact]
        public void WithoutServerTheSendFails()
        {
            Environment.SetEnvironmentVariable("SMTP_HOST", "localhost");
            Environment.SetEnvironmentVariable("SMTP_PORT", FreePort().ToString());
            Type("Ann", "ann@example.com");

            Main.SendMailCommand.Execute(null);

            Eventually(() => Toasted("Failed"));
            // A failed send keeps the typed fields, whereas a successful one empties Name and
            // MessageText.
            Assert.Equal("Ann", Main.Name);
        }

        [Fact]
        public void WithoutConnectionItAsksToCheckIt()
        {
            CrossConnectivity.Current.IsConnected = false;
            Type("Ann", "ann@example.com");

            Main.SendMailCommand.Execute(null);

            // Checked without Eventually, so the toast must already be there when the send command
            // returns.
            Assert.True(Toasted("Please check internet connection in settings"));
        }

        [Fact]
        public void AnEmptyFieldIsNamed()
        {
            Type("Ann", "ann@example.com", contact: "");

            Main.SendMailCommand.Execute(null);

            // The alert's message names the empty field, here the contact detail.
            Assert.Equal("Please enter valid contact detail", AlertTitled("Empty Field").Message);
        }

        [Fact]
        public void AMalformedEmailIsRefused()
        {
            Type("Ann", "ann@example");

            Main.SendMailCommand.Execute(null);

            Assert.Equal("Please enter valid email", AlertTitled("Invalid Email").Message);
        }
    }
}
