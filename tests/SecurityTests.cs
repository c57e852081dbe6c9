/*
 * Runs the real program in this process and drives it as a browser page would. Each test opens a
 * WebSocket to localhost:8080, sends JSON sign requests, answers the certificate dialog on the
 * dialog's own thread, then checks the JSON reply and the daily log. Certificates are made per
 * test with makecert and certmgr in the current user's store and removed in Dispose. The store and
 * the single server are shared, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoRix
{
    // Starts the program once, as its user does: Program.Main on an STA thread of its own.
    public class ProgramFixture
    {
        public ProgramFixture()
        {
            // Application.Run blocks for good, so a background thread lets the test process end
            // without it.
            var thread = new Thread(() => typeof(WebSocketServer).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A PlainGet with no connection gives null, so this polls until the server is
            // listening.
            SecurityTests.Until(SecurityTests.PlainGet);
        }
    }

    public class SecurityTests : IClassFixture<ProgramFixture>, IDisposable
    {
        /// <summary>
        /// Every certificate this test put into the store. xUnit makes a new instance per test, so
        /// Dispose removes only this test's certificates.
        /// </summary>
        private readonly List<X509Certificate2> added = new List<X509Certificate2>();

        [Fact]
        public async Task PlainHttpRequestGets400AndStartIsLogged()
        {
            // Clients that drop their connection without closing it leave the server serving.
            var dropped = new ClientWebSocket();
            await dropped.ConnectAsync(new Uri("ws://localhost:8080/"), CancellationToken.None);
            dropped.Abort();
            // A zero linger makes Close reset the connection before any request bytes are sent.
            new TcpClient("localhost", 8080) { LingerState = new LingerOption(true, 0) }.Close();
            // A GET without Upgrade must get 400, which also shows the server outlived both
            // dropped clients.
            Assert.Equal(HttpStatusCode.BadRequest, PlainGet().StatusCode);
            AssertLogged("Application started");
        }

        [Fact]
        public async Task EachTextOnOneConnectionIsSignedWithTheChosenCertificate()
        {
            var certificate = AddCertificate("01/01/2040", true);
            var texts = new[] { "first text", "second {text}" };
            // Both texts go over one connection, and each opens a dialog of its own.
            var replies = await Exchange(Choose(certificate), true, texts.Select(Request).ToArray());
            Assert.Equal(texts.Length, replies.Count);
            for (int i = 0; i < texts.Length; i++)
            {
                Assert.Contains("\"status\":\"Success\"", replies[i]);
                var sig = replies[i].Split(new[] { "\"sig\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
                // The sig field is Base64 of a Base64 string, so decoding twice gives the raw
                // signature bytes.
                var signature = Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(sig)));
                Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(texts[i]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public async Task DialogListsTheStoreAndCancelAsksForACertificate()
        {
            var certificate = AddCertificate("01/01/2040", true);
            var listed = new List<string>();
            var replies = await Exchange(form =>
            {
                // Cell 3 is the serial number column.
                listed.AddRange(Grid(form).Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[3].Value));
                ((Button)form.CancelButton).PerformClick();
            }, false, Request("text"));
            Assert.Contains(certificate.SerialNumber, listed);
            Assert.Contains("Please select the Certificate for signing", replies.Single());
        }

        [Fact]
        public async Task UnusableCertificatesAreRefusedAndLogged()
        {
            // The dates are makecert end dates, so the first certificate has already expired.
            var expired = AddCertificate("01/01/2021", true);
            var keyless = AddCertificate("01/01/2040", false);
            var removed = AddCertificate("01/01/2040", true);
            Assert.Contains("Token is expired. Please re-authenticate.", (await Exchange(Choose(expired), false, Request("text"))).Single());
            Assert.Contains("Certificate does not have a private key.", (await Exchange(Choose(keyless), false, Request("text"))).Single());
            var choose = Choose(removed);
            // The certificate is removed after the dialog has listed it but before Sign, so the
            // server's lookup by serial finds nothing.
            Assert.Contains("Certificate not found.", (await Exchange(form => { Remove(removed); choose(form); }, false, Request("text"))).Single());
            AssertLogged("Expired token used for Serial: " + expired.SerialNumber);
            AssertLogged("Certificate not found for Serial: " + removed.SerialNumber);
        }

        [Fact]
        public async Task BadRequestsAreRefusedWithAGoodCertificate()
        {
            var certificate = AddCertificate("01/01/2040", true);
            // The first message is not JSON and the second names an unknown api. Exchange waits
            // for a dialog for each message, so the dialog must still appear for both.
            var replies = await Exchange(Choose(certificate), true, "not json", "{\"api\":\"SignPdf\",\"data\":\"text\"}");
            Assert.Contains("Data is not in Correct Format", replies[0]);
            Assert.Contains("Incorrect API call", replies[1]);
        }

        public void Dispose()
        {
            added.ForEach(Remove);
        }

        internal static HttpWebResponse PlainGet()
        {
            // An error status arrives as a WebException whose Response still carries it. With no
            // connection at all, Response is null.
            try { return (HttpWebResponse)WebRequest.Create("http://localhost:8080/").GetResponse(); }
            catch (WebException ex) { return (HttpWebResponse)ex.Response; }
        }

        /// <summary>
        /// The text is inserted into the JSON unescaped, so callers pass texts without quotes or
        /// backslashes.
        /// </summary>
        private static string Request(string text) => "{\"api\":\"SignTextFile\",\"data\":\"" + text + "\"}";

        // Sends each message, answers the dialog that it opens, and reads the reply.
        private static async Task<List<string>> Exchange(Action<CertificateForm> answer, bool close, params string[] messages)
        {
            var replies = new List<string>();
            using (var client = new ClientWebSocket())
            {
                await client.ConnectAsync(new Uri("ws://localhost:8080/"), CancellationToken.None);
                foreach (var message in messages)
                {
                    await client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                    // The dialog opens on the server's thread, so this polls the open forms until
                    // a visible one appears.
                    var form = Until(() => Application.OpenForms.OfType<CertificateForm>().FirstOrDefault(f => f.Visible));
                    // Invoke runs the answer on the form's thread and waits for it, because
                    // WinForms controls must be used from the thread that created them.
                    form.Invoke((Action)(() => answer(form)));
                    // A single receive into 16 KB is taken as the whole reply, and only
                    // result.Count bytes are decoded.
                    var buffer = new byte[16 * 1024];
                    var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    replies.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                // With false, the socket is only disposed and no close handshake is sent.
                if (close)
                {
                    await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            return replies;
        }

        private static Action<CertificateForm> Choose(X509Certificate2 certificate) => form =>
        {
            var grid = Grid(form);
            grid.ClearSelection();
            // Single also asserts that exactly one row carries the serial. Pressing the accept
            // button, Sign, then sets SerialNumber and closes the dialog with Yes.
            grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[3].Value == certificate.SerialNumber).Selected = true;
            ((Button)form.AcceptButton).PerformClick();
        };

        private static DataGridView Grid(Form form) => form.Controls.OfType<DataGridView>().Single();

        internal static T Until<T>(Func<T> find) where T : class
        {
            // For example, a find that first returns non-null on its fourth call returns after
            // about 300 ms. One that never does fails the test after 60 seconds.
            var deadline = DateTime.Now.AddSeconds(60);
            for (T found = find(); ; found = find())
            {
                if (found != null) return found;
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        // The server writes its log line after its reply: wait for it.
        private static void AssertLogged(string line)
        {
            // The bool is turned into a reference result because Until waits for non-null.
            Until(() => Log().Contains(line) ? line : null);
        }

        private static string Log()
        {
            // The path is relative to the working directory and named by today's date as yyyyMMdd.
            // FileShare.ReadWrite lets the file open while the server may still have it open for
            // writing.
            using (var stream = new FileStream(Path.Combine("logs", "log-" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        // Makes a certificate valid until the given date and puts it into the user's store, with its key or without.
        private X509Certificate2 AddCertificate(string validTo, bool withKey)
        {
            var pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            // Makes a self-signed certificate from the fixed start date to validTo, exported with
            // its key to a PFX with the password secret.
            Run("makecert", $"-r -n \"CN=Security Test\" -b 01/01/2020 -e {validTo} -p12 {pfx} secret");
            var certificate = new X509Certificate2(pfx, "secret");
            if (withKey)
            {
                // certmgr imports the PFX, key included, into the user's My store.
                Run("certmgr", $"-add -c -p secret My {pfx}");
            }
            else
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
            }
            // The PFX is only needed for the import. The loaded certificate is kept so Dispose can
            // remove it from the store.
            File.Delete(pfx);
            added.Add(certificate);
            return certificate;
        }

        private static void Remove(X509Certificate2 certificate)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
        }

        private static void Run(string file, string arguments)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the tool.
            // Any exit code other than 0 fails the test.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
