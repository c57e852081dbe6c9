/*
 * Runs an HTTP listener that upgrades WebSocket requests and answers each non-close message with a
 * JSON status string, either a Base64 signature or a failure reason. Start takes contexts one at a
 * time and awaits ProcessRequest, so one connection is served until it ends or returns before the
 * next context is accepted. For each message, ProcessRequest joins the frames, shows a certificate
 * dialog and checks the chosen certificate. It then passes the bytes to HandleReceivedData for
 * parsing and the parsed object to HandleRequest, which calls SigningUtility.SignTextFile. The
 * constructor sets the global Serilog logger, so it must run before Start for log lines to reach
 * the files.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO;
using Serilog;
using Newtonsoft.Json;

namespace ValvoRix
{
    public class WebSocketServer
    {
        /// <summary>
        /// Static, so every instance shares it; each accepted connection overwrites the previous
        /// context.
        /// </summary>
        private static WebSocketContext socketContext = null;
        /// <summary>
        /// Public and static, so other code reaches the socket of the most recently accepted
        /// connection; it is replaced on each accept.
        /// </summary>
        public static WebSocket webSocket = null;

        /// <summary>
        /// Set again for every message from the serial number picked in the dialog, so it holds the
        /// last chosen certificate.
        /// </summary>
        private X509Certificate2 Certificate { get; set; }

        public WebSocketServer()
        {
            // Replaces the process-wide Log.Logger: files roll daily with the period inserted into
            // the name, also roll on reaching 10 MB, and at most 31 files are kept.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("logs/log-.txt", rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, fileSizeLimitBytes: 10 * 1024 * 1024, retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        /// <summary>
        /// Because this is async void, the caller gets control back at the first await and cannot
        /// await the loop or catch its exceptions; the loop never exits on its own.
        /// </summary>
        public async void Start(string httpListenerPrefix)
        {
            Log.Information("Application started");

            var httpListener = new HttpListener();
            httpListener.Prefixes.Add(httpListenerPrefix);
            httpListener.Start();

            Console.WriteLine("Listening...");
            while (true)
            {
                var listenerContext = await httpListener.GetContextAsync();
                if (listenerContext.Request.IsWebSocketRequest == true)
                {
                    // Awaited inside the accept loop, so a second client waits until the current
                    // connection's handling returns.
                    await ProcessRequest(listenerContext);
                }
                else
                {
                    // Plain HTTP requests are refused with 400 and the response is closed at once.
                    listenerContext.Response.StatusCode = 400;
                    listenerContext.Response.Close();
                }
            }
        }

        private async Task ProcessRequest(HttpListenerContext listenerContext)
        {
            try
            {
                Log.Information("ProcessRequest Started");
                // A failed upgrade logs and returns before webSocket is touched, so the static
                // socket keeps its previous value.
                socketContext = await listenerContext.AcceptWebSocketAsync(subProtocol: null);
                String ipAddress = listenerContext.Request.RemoteEndPoint.Address.ToString();
                Console.WriteLine("IP Address of Client : {0} ", ipAddress);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Encountered : \nMessage : {0} \n{1}InnerException : {1} \n{2}StackTrace : {2}", ex.Message, ex.InnerException, ex.StackTrace);
                Log.Error(ex, "ProcessRequest_1");
                return;
            }

            webSocket = socketContext.WebSocket;

            try
            {
                // Each pass handles one whole message; the loop ends once a close handshake or an
                // error changes the state.
                while (webSocket.State == WebSocketState.Open)
                {
                    // A 16 KB buffer per message; longer messages arrive over several reads that
                    // are appended to the stream.
                    var receiveBuffer = new byte[1024 * 16]; 
                    using (var stream = new MemoryStream())
                    {
                        WebSocketReceiveResult receiveResult;
                        do
                        {
                            // Repeats until EndOfMessage, so a 40 KB message takes three reads of
                            // 16, 16 and 8 KB and is rebuilt whole in the stream.
                            receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), System.Threading.CancellationToken.None);
                            await stream.WriteAsync(receiveBuffer, 0, receiveResult.Count);
                        } while (!receiveResult.EndOfMessage);

                        // A close frame is answered with a normal closure, which moves the state
                        // out of Open and ends the loop.
                        if (receiveResult.MessageType == WebSocketMessageType.Close)
                        {
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", System.Threading.CancellationToken.None);
                        }
                        else
                        {
                            // A modal dialog opens for every data message and blocks this flow
                            // until the user closes it; SerialNumber is read after Dispose.
                            var form = new CertificateForm(); 
                            form.ShowDialog();
                            form.Dispose();
                            
                            // No certificate chosen: a failure reply is sent and handling of this
                            // connection stops without closing it, letting Start accept the next
                            // context.
                            if (form.SerialNumber == null)
                            {
                                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Please select the Certificate for signing\"}}";
                                var byteToSend = Encoding.UTF8.GetBytes(message);
                                await webSocket.SendAsync(new ArraySegment<byte>(byteToSend), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                                return;
                            }

                            // Returns the matching certificate, or null, and reports expiry
                            // through the out flag.
                            Certificate = SigningUtility.GetCertificateBySerialNum(form.SerialNumber, out var isCertificateExpired);

                            // The checks run in order (not found, expired, no private key); each
                            // sends its own reason, logs the serial and stops handling this
                            // connection.
                            if (Certificate == null)
                            {
                                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Certificate not found.\"}}";
                                await SendMessageAsync(webSocket, message);
                                Log.Error("Certificate not found for Serial: {SerialNumber}", form.SerialNumber);
                                return;
                            }
                            if (isCertificateExpired)
                            {
                                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Token is expired. Please re-authenticate.\"}}";
                                await SendMessageAsync(webSocket, message);
                                Log.Error("Expired token used for Serial: {SerialNumber}", form.SerialNumber);
                                return;
                            }
                            if (Certificate.PrivateKey == null)
                            {
                                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Certificate does not have a private key.\"}}";
                                await SendMessageAsync(webSocket, message);
                                Log.Error("Certificate does not have a private key for Serial: {SerialNumber}", form.SerialNumber);
                                return;
                            }

                            try
                            {
                                if (Certificate.PrivateKey != null)
                                {
                                    // Returns 0 when parsing worked; otherwise json holds a ready
                                    // failure string that is sent back unchanged.
                                    var ret = HandleReceivedData(stream.ToArray(), out dynamic json);
                                    if (ret == 0)
                                    {
                                        var dataToSend = this.HandleRequest(json);
                                        var byteToSend = Encoding.UTF8.GetBytes(dataToSend);
                                        // EndOfMessage is always true once the receive loop has
                                        // ended, so the reply goes out as a single frame.
                                        await webSocket.SendAsync(new ArraySegment<byte>(byteToSend), WebSocketMessageType.Text, receiveResult.EndOfMessage, System.Threading.CancellationToken.None);
                                    }
                                    else
                                    {
                                        // On a parse failure json is the plain failure string, so
                                        // it can be encoded directly.
                                        var byteToSend = Encoding.UTF8.GetBytes(json);
                                        await webSocket.SendAsync(new ArraySegment<byte>(byteToSend), WebSocketMessageType.Text, receiveResult.EndOfMessage, System.Threading.CancellationToken.None);
                                    }
                                    json = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from parsing, signing or sending gets this generic
                                // reason and ends handling of the connection.
                                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Please select the valid Certificate for signing\"}}";
                                var byteToSend = Encoding.UTF8.GetBytes(message);
                                await webSocket.SendAsync(new ArraySegment<byte>(byteToSend), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                                Console.WriteLine("Exception Encountered : \nMessage : {0} \n{1}InnerException : {1} \n{2}StackTrace : {2}", ex.Message, ex.InnerException, ex.StackTrace);
                                Log.Error(ex, "ProcessRequest_2");
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Internal Server Error\"}}";
                var byteToSend = Encoding.UTF8.GetBytes(message);
                // Sends only while the socket is still open, since sending on a closed or aborted
                // socket would throw again inside the catch.
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.SendAsync(new ArraySegment<byte>(byteToSend), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                }
                Console.WriteLine("Exception Encountered : \nMessage : {0} \n{1}InnerException : {1} \n{2}StackTrace : {2}", ex.Message, ex.InnerException, ex.StackTrace);
                Log.Error(ex, "ProcessRequest_3");
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and parses them without a target type; a null result is
        /// passed on and HandleRequest reports it as No Data Present.
        /// </summary>
        private int HandleReceivedData(byte[] receivedData, out dynamic json)
        {
            try
            {
                string requestString = Encoding.UTF8.GetString(receivedData);
                json = JsonConvert.DeserializeObject(requestString);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Encountered Method : HandleReceivedData() \nMessage : {0} \n{1}InnerException : {1} \n{2}StackTrace : {2}", ex.Message, ex.InnerException, ex.StackTrace);
                json = "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Data is not in Correct Format\"}}";
                Log.Error(ex, "HandleReceivedData");
                // Only compared with 0 by the caller; any nonzero value means json already holds
                // the failure reply.
                return 1011;
            }
        }

        /// <summary>
        /// Reads api and data from the parsed object by dynamic lookup; any api value other than
        /// the exact string SignTextFile gets Incorrect API call, and exceptions, such as a failed
        /// lookup or signing error, become Internal Server Error.
        /// </summary>
        private string HandleRequest(dynamic json)
        {
            try
            {
                #region json data handling

                if (json != null)
                {
                    if (Convert.ToString(json.api) == "SignTextFile")
                    {
                        string dataToSign = Convert.ToString(json.data);
                        // The signer's text result is UTF-8 encoded, then Base64 encoded; a result
                        // of "abc" becomes sig "YWJj".
                        string signedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(SigningUtility.SignTextFile(dataToSign)));

                        // Built by concatenation without escaping; Base64 text has no quotes or
                        // backslashes, so the reply stays valid JSON.
                        string returnResult = "{\"name\":\"SignTextFile\",\"status\":\"Success\",\"params\":{ \"sig\":\"" + signedData + "\"}}";
                        return returnResult;
                    }
                    else
                    {
                        return "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Incorrect API call\"}}";
                    }
                }
                else
                {
                    return "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"No Data Present\"}}";
                }

                #endregion
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Encountered Method : HandleRequest() \nMessage : {0} \n{1}InnerException : {1} \n{2}StackTrace : {2}", ex.Message, ex.InnerException, ex.StackTrace);
                Log.Error(ex, "HandleRequest");
                return "{\"name\":\"SignTextFile\",\"status\":\"Failure\",\"params\":{ \"reason\":\"Internal Server Error\"}}";
            }
        }
        /// <summary>
        /// Sends the whole string as one final UTF-8 text frame, matching the inline sends used
        /// elsewhere.
        /// </summary>
        private async Task SendMessageAsync(WebSocket socket, string message)
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
        }

    }
}
