/*
 * Serves a small HTTP/1.1 API from a raw TcpListener bound to every interface. Start stops any
 * earlier listener, binds the port and launches a background accept loop. Each accepted client
 * runs on its own task, which reads the request head, parses the method, path and query from the
 * request line, writes one response and closes. A normalized path goes first to StaticFiles and
 * otherwise to the Handler delegate. Stop cancels the loop's token and stops the listener, so the
 * pending accept throws and the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRel
{
    /// <summary>
    /// Minimal HTTP/1.1 listener for controlling the screen timer from other devices, so Bitfocus
    /// Companion (via the generic HTTP module) or a self-built remote can drive it.
    /// Binds to all interfaces so remote machines can reach it. The handler answers each command
    /// with a status code, a content type and a body.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        // (path, query) -> (statusCode, contentType, body)
        public delegate (int Status, string Type, string Body) Handler(string path, Dictionary<string, string> query);

        private readonly Handler _handler;
        /// <summary>
        /// A non-null listener is what IsRunning reports. It is set only after listener.Start
        /// succeeds.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        /// <summary>When set, paths it returns a file for are served as-is instead of going through the API
        /// handler. Mappings: request path → (type, body).</summary>
        public Func<string, (string type, byte[] body)?>? StaticFiles { get; set; }

        /// <summary>
        /// Keeps the last port that started successfully. Stop does not clear it.
        /// </summary>
        public int Port { get; private set; }
        public bool IsRunning => _listener != null;
        public string? LastError { get; private set; }

        public ApiServer(Handler handler) => _handler = handler;

        /// <summary>Start listening on the given port. Returns false (and sets LastError) if it couldn't.</summary>
        public bool Start(int port)
        {
            // Stopping first releases any previous socket, so calling Start again with the same
            // port can rebind it.
            Stop();
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                // Setting ExclusiveAddressUse can throw where it is unsupported. The failure is
                // ignored so the server still starts.
                try { listener.ExclusiveAddressUse = true; } catch { }
                listener.Start();
                _listener = listener;
                Port = port;
                LastError = null;
                _cts = new CancellationTokenSource();
                // The token and listener are captured as locals, so this run's loop keeps its own
                // instances even after Stop nulls the fields or a later Start replaces them.
                CancellationToken token = _cts.Token;
                _ = Task.Run(() => AcceptLoop(listener, token));
                return true;
            }
            catch (Exception ex)
            {
                _listener = null;
                // A port clash gets a friendly message, e.g. "Port 8090 is already in use". Any
                // other failure passes its exception message through.
                LastError = ex is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"Port {port} is already in use"
                    : ex.Message;
                return false;
            }
        }

        public void Stop()
        {
            // Each call sits in its own try so a failure cancelling cannot skip stopping the
            // listener.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            _cts = null;
        }

        public void Dispose() => Stop();

        // ----- accept loop -------------------------------------------------

        private async Task AcceptLoop(TcpListener l, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                // Any exception ends the loop. Both cancellation and a stopped listener surface
                // here as exceptions.
                try { client = await l.AcceptTcpClientAsync(token).ConfigureAwait(false); }
                catch { break; } // listener stopped / cancelled
                // Clients are handled without awaiting, so one slow connection does not block new
                // accepts.
                _ = Task.Run(() => HandleClient(client));
            }
        }

        private async Task HandleClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // These timeouts cover synchronous socket calls. The async reads below are
                    // bounded separately by a 5-second token per read.
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;
                    NetworkStream stream = client.GetStream();

                    // Read until we have the full header block (up to 16 KiB). Bounded so a slow client can't park forever.
                    var buf = new byte[16384];
                    int total = 0;
                    // The loop ends on a full 16 KiB buffer, a closed connection, or the blank
                    // line ending the headers. Only the request line is used later, so a truncated
                    // header block still parses.
                    while (total < buf.Length)
                    {
                        using var readCts = new CancellationTokenSource(5000);
                        int read = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), readCts.Token).ConfigureAwait(false);
                        if (read <= 0) break;
                        total += read;
                        if (IndexOf(buf, total, "\r\n\r\n"u8) >= 0) break;
                    }
                    // A client that connected but sent nothing is closed without a reply.
                    if (total == 0) return;

                    string text = System.Text.Encoding.ASCII.GetString(buf, 0, total);
                    int eol = text.IndexOf("\r\n", StringComparison.Ordinal);
                    string requestLine = eol >= 0 ? text.Substring(0, eol) : text;
                    // For example, "GET /add?s=60 HTTP/1.1" splits into "GET", "/add?s=60" and
                    // "HTTP/1.1". Fewer than two parts means there is no target.
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2)
                    {
                        await Write(stream, 400, "text/plain", "Bad request").ConfigureAwait(false);
                        return;
                    }
                    string method = parts[0].ToUpperInvariant();
                    if (method == "OPTIONS") // CORS preflight (defensive; commands prefer GET)
                    {
                        // The empty 204 still carries the CORS headers that Write always adds.
                        await Write(stream, 204, "text/plain", "").ConfigureAwait(false);
                        return;
                    }
                    if (method != "GET" && method != "POST")
                    {
                        await Write(stream, 405, "text/plain", "Use GET or POST").ConfigureAwait(false);
                        return;
                    }

                    string target = parts[1];
                    string path = target;
                    string qs = "";
                    int q = target.IndexOf('?');
                    if (q >= 0) { path = target.Substring(0, q); qs = target.Substring(q + 1); }
                    // The query is split off before unescaping, so an encoded '?' stays in the
                    // path. For example, "/Add/" becomes "/add". A bare "/" trims to "" and is
                    // restored below.
                    path = Uri.UnescapeDataString(path).TrimEnd('/').ToLowerInvariant();
                    if (path == "") path = "/";

                    // The property pattern matches only a non-null result, so a null lookup falls
                    // through to the handler.
                    if (StaticFiles?.Invoke(path) is { } file)
                    {
                        await Write(stream, 200, file.type, file.body).ConfigureAwait(false);
                        return;
                    }

                    Dictionary<string, string> query = ParseQuery(qs);
                    (int status, string type, string body) = _handler(path, query);
                    await Write(stream, status, type, body).ConfigureAwait(false);
                }
                catch { /* drop broken connections */ }
            }
        }

        // ----- helpers -----------------------------------------------------

        private static int IndexOf(byte[] data, int length, ReadOnlySpan<byte> pattern)
            => data.AsSpan(0, length).IndexOf(pattern);

        /// <summary>
        /// Splits on '&amp;' and then on the first '='. A key without '=' gets an empty value, and
        /// for a repeated key the last value wins. '+' becomes a space before unescaping, so "%2B"
        /// survives as a literal '+'. For example, "text=WRAP%20UP&amp;show=0" gives text "WRAP UP"
        /// and show "0". Keys match case-insensitively.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string qs)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(qs)) return dict;
            foreach (string pair in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string k = eq >= 0 ? pair.Substring(0, eq) : pair;
                string v = eq >= 0 ? pair.Substring(eq + 1) : "";
                k = Uri.UnescapeDataString(k.Replace('+', ' '));
                v = Uri.UnescapeDataString(v.Replace('+', ' '));
                dict[k] = v;
            }
            return dict;
        }

        private static Task Write(Stream s, int status, string type, string body)
            => Write(s, status, type, System.Text.Encoding.UTF8.GetBytes(body));

        private static async Task Write(Stream s, int status, string type, byte[] bytes)
        {
            // Codes outside this map get the reason "Error", e.g. a 500 is sent as "500 Error".
            string statusText = status switch
            {
                200 => "OK", 204 => "No Content", 400 => "Bad Request",
                404 => "Not Found", 405 => "Method Not Allowed", _ => "Error"
            };
            string header =
                $"HTTP/1.1 {status} {statusText}\r\n" +
                $"Content-Type: {type}{(type.StartsWith("text/") || type.EndsWith("json") || type.EndsWith("javascript") ? "; charset=utf-8" : "")}\r\n" +
                $"Content-Length: {bytes.Length}\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
            await s.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            // An empty body, as in the 204 reply, writes only the header.
            if (bytes.Length > 0)
                await s.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await s.FlushAsync().ConfigureAwait(false);
        }
    }
}
