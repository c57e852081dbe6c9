// Stand-in, built only where the OS is not Windows: the WebSocket side of HttpListener, which Mono lacks.
// A TcpListener reads each request's head; a WebSocket request is answered with the handshake of
// RFC 6455 and handed to Mono's own managed WebSocket, which does the framing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ValvoRix
{
    public class HttpListener
    {
        private TcpListener listener;

        public List<string> Prefixes { get; } = new List<string>();

        public void Start()
        {
            // Only the first prefix is used, and its path is ignored, whereas HttpListener serves
            // every prefix added.
            var uri = new Uri(Prefixes[0]);
            listener = new TcpListener(uri.IsLoopback ? IPAddress.Loopback : IPAddress.Any, uri.Port);
            listener.Start();
        }

        public async Task<HttpListenerContext> GetContextAsync()
        {
            var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new StringBuilder();
            var buffer = new byte[1];
            IPEndPoint remoteEndPoint;
            try
            {
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, 0, 1) == 1)
                {
                    head.Append((char)buffer[0]);
                }
                remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                remoteEndPoint = null;
            }
            if (remoteEndPoint == null || !head.ToString().EndsWith("\r\n\r\n"))
            {
                // A connection that drops before its request has come is no request: HttpListener waits for the next.
                client.Close();
                return await GetContextAsync();
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var request = new HttpListenerRequest { Method = lines.Length > 0 ? lines[0].Split(' ')[0] : "", RemoteEndPoint = remoteEndPoint };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    // A repeated header keeps only its last value here, whereas HttpListener joins
                    // repeated values with commas.
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            return new HttpListenerContext(client, request);
        }
    }

    public class HttpListenerRequest
    {
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public IPEndPoint RemoteEndPoint { get; set; }

        public bool IsWebSocketRequest
        {
            get
            {
                Headers.TryGetValue("Upgrade", out var upgrade);
                return Method == "GET" && "websocket".Equals(upgrade, StringComparison.OrdinalIgnoreCase) && Headers.ContainsKey("Sec-WebSocket-Key");
            }
        }
    }

    public class HttpListenerResponse
    {
        private readonly TcpClient client;

        public HttpListenerResponse(TcpClient client)
        {
            this.client = client;
        }

        public int StatusCode { get; set; } = 200;

        public void Close()
        {
            // The reason phrase is the enum name, such as BadRequest for 400, where HttpListener
            // sends Bad Request.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + StatusCode + " " + (HttpStatusCode)StatusCode + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            client.GetStream().Write(head, 0, head.Length);
            client.Close();
        }
    }

    public class HttpListenerContext
    {
        private readonly TcpClient client;

        public HttpListenerContext(TcpClient client, HttpListenerRequest request)
        {
            this.client = client;
            Request = request;
            Response = new HttpListenerResponse(client);
        }

        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }

        public async Task<WebSocketContext> AcceptWebSocketAsync(string subProtocol)
        {
            var stream = client.GetStream();
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            // No Sec-WebSocket-Protocol header is sent, and subProtocol is not checked against the
            // client's list. HttpListener validates it and echoes it back.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            var createFromStream = typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) });
            return new WebSocketContext((WebSocket)createFromStream.Invoke(null, new object[] { stream, true, subProtocol, WebSocket.DefaultKeepAliveInterval }));
        }
    }

    public class WebSocketContext
    {
        public WebSocketContext(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        public WebSocket WebSocket { get; }
    }
}
