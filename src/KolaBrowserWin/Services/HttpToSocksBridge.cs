/*
 * Runs a loopback HTTP proxy on port 8888 and forwards each connection through a SOCKS5 server on
 * loopback port 1081. The accept loop hands every client to Handle on the thread pool. Handle
 * reads the request head, opens a SOCKS5 connection via SocksConnect, and then either answers
 * CONNECT with 200 or rewrites a plain HTTP request into origin form before sending it upstream.
 * Two pipe tasks then copy bytes in both directions and close both sockets once both directions
 * have ended.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace KolaBrowserWin.Services;

/// <summary>
/// WebView2'ye HTTP proxy olarak 127.0.0.1:8888'de dinler; tünelin SOCKS5
/// portuna (lokal ucu) TCP akıtır. Tünel işletim sistemi değil biz yönettiğimiz
/// için TLS sertifikası kurmaya gerek kalmaz.
/// </summary>
public sealed class HttpToSocksBridge
{
    private const int ListenPort = 8888;
    private const int SocksPort = 1081;

    private TcpListener? _listener;
    private volatile bool _running;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _listener = new TcpListener(IPAddress.Loopback, ListenPort);
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public void Stop()
    {
        // The flag is cleared before the listener stops, so the exception that AcceptLoop gets
        // from the pending accept is treated as shutdown and ends the loop.
        _running = false;
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    private async Task AcceptLoop()
    {
        while (_running)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(); }
            catch { if (!_running) break; continue; }
            // Each client gets its own pool task, because Handle blocks on synchronous socket
            // reads and writes.
            _ = Task.Run(() => Handle(client));
        }
    }

    private void Handle(TcpClient client)
    {
        TcpClient? up = null;
        try
        {
            var stream = client.GetStream();
            // ReadHeaders stops right after the blank line, so any request body stays in the
            // client stream and reaches the server through the client-to-server pipe below.
            var head = ReadHeaders(stream);
            if (head == null) { client.Close(); return; }

            var headText = Encoding.ASCII.GetString(head);
            // The request line splits on spaces into method, target and version; fewer than three
            // parts gets a 400.
            var first = headText.Split("\r\n", 2)[0].Split(' ');
            if (first.Length < 3) { WriteRaw(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"); client.Close(); return; }
            var method = first[0];

            if (method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                var (host, port) = SplitHostPort(first[1], 443);
                up = SocksConnect(host, port);
                if (up == null)
                {
                    WriteRaw(stream, "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    client.Close();
                    return;
                }
                WriteRaw(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
            }
            else
            {
                if (!Uri.TryCreate(first[1], UriKind.Absolute, out var uri) ||
                    string.IsNullOrEmpty(uri.Host))
                {
                    WriteRaw(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    client.Close();
                    return;
                }
                // Uri.Port gives the scheme default (80 for http), or -1 when the scheme has none,
                // in which case 80 is used.
                var port = uri.Port > 0 ? uri.Port : 80;
                up = SocksConnect(uri.Host, port);
                if (up == null)
                {
                    WriteRaw(stream, "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    client.Close();
                    return;
                }
                var path = (string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath) + uri.Query;
                var firstLine = $"{first[0]} {path} {first[2]}";
                // rest keeps every header line after the request line, including the closing blank
                // line, so the rewritten head stays properly terminated.
                var rest = headText.Contains("\r\n") ? headText[(headText.IndexOf("\r\n", StringComparison.Ordinal) + 2)..] : "";
                // Bağlantı tek isteğe bağlı: sunucu cevaptan sonra kapatsın ki tarayıcı
                // sonraki isteği (başka bir hosta olabilir) bu bağlantıdan göndermesin.
                rest = Regex.Replace(rest, @"^(Proxy-)?Connection:.*\r\n", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var rewritten = firstLine + "\r\nConnection: close\r\n" + rest;
                var us = up.GetStream();
                var rb = Encoding.ASCII.GetBytes(rewritten);
                us.Write(rb, 0, rb.Length);
                us.Flush();
            }

            // Yarım-kapatma: bir yön biterince ters yön EOF alır, her ikisi
            // bittiğinde her ikisini de kapat.
            var openPipes = new[] { 2 };
            // openPipes is a one-element array so both lambdas can decrement the same counter with
            // Interlocked; whichever pipe finishes second closes both sockets.
            Task.Run(() =>
            {
                try { Pipe(stream, up.GetStream()); }
                catch { }
                finally
                {
                    // Shutting down the upstream send side passes the client's EOF on to the
                    // server while the other direction keeps flowing.
                    try { up.Client.Shutdown(SocketShutdown.Send); } catch { }
                    if (Interlocked.Decrement(ref openPipes[0]) == 0) { try { client.Close(); } catch { } try { up.Close(); } catch { } }
                }
            });
            Task.Run(() =>
            {
                try { Pipe(up.GetStream(), stream); }
                catch { }
                finally
                {
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    if (Interlocked.Decrement(ref openPipes[0]) == 0) { try { client.Close(); } catch { } try { up.Close(); } catch { } }
                }
            });
        }
        catch
        {
            // An exception before the pipes start closes both sockets here; exceptions inside the
            // pipe tasks end in their own finally blocks.
            try { client.Close(); } catch { }
            try { up?.Close(); } catch { }
        }
    }

    private static void Pipe(NetworkStream input, NetworkStream output)
    {
        var buf = new byte[16 * 1024];
        while (true)
        {
            int n = input.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            output.Write(buf, 0, n);
            output.Flush();
        }
    }

    private static void WriteRaw(NetworkStream stream, string s)
    {
        try
        {
            var b = Encoding.ASCII.GetBytes(s);
            stream.Write(b, 0, b.Length);
            stream.Flush();
        }
        catch { }
    }

    private static byte[]? ReadHeaders(NetworkStream input)
    {
        using var ms = new MemoryStream();
        byte[] end = { 13, 10, 13, 10 };
        int mi = 0, total = 0;
        // The head is capped at 64 KiB; a longer head, or EOF before the blank line, returns null
        // and the client is closed unanswered.
        while (total < 64 * 1024)
        {
            int b = input.ReadByte();
            if (b < 0) return null;
            ms.WriteByte((byte)b);
            total++;
            if (b == end[mi])
            {
                mi++;
                if (mi == 4) return ms.ToArray();
            }
            else
            {
                // On a mismatch the match restarts at 1 if the byte is CR, so that CR is not lost.
                // For CR LF CR CR LF CR LF, the fourth byte drops mi from 3 to 1, and the last
                // three bytes complete the match.
                mi = (b == end[0]) ? 1 : 0;
            }
        }
        return null;
    }

    private static (string host, int port) SplitHostPort(string s, int defaultPort)
    {
        // Bracketed IPv6 literals keep their colons: [::1]:8443 gives ("::1", 8443), and [::1]
        // gives the default port; without a closing bracket the input falls through to the plain
        // split.
        if (s.StartsWith('['))
        {
            var e = s.IndexOf(']');
            if (e > 0)
            {
                var host = s[1..e];
                var rest = s[(e + 1)..];
                if (rest.StartsWith(':') && int.TryParse(rest[1..], out var p)) return (host, p);
                return (host, defaultPort);
            }
        }
        // The last colon separates the port: example.com:8080 gives ("example.com", 8080), while a
        // missing or non-numeric port gives the default.
        var i = s.LastIndexOf(':');
        if (i < 0) return (s, defaultPort);
        var hostPart = s[..i];
        return (hostPart, int.TryParse(s[(i + 1)..], out var port) ? port : defaultPort);
    }

    private static void ReadFully(NetworkStream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int r = s.Read(buf, off, buf.Length - off);
            if (r <= 0) throw new IOException("eof");
            off += r;
        }
    }

    private static TcpClient? SocksConnect(string host, int port)
    {
        TcpClient? t = null;
        try
        {
            t = new TcpClient();
            // Bağlantıyı zaman aşımıyla kur: 6 sn içinde bağlanamazsa hemen reddet.
            var connectTask = t.ConnectAsync(IPAddress.Loopback, SocksPort);
            if (!connectTask.Wait(6000)) throw new IOException("socks timeout");
            if (!t.Connected) throw new IOException("socks refused");
            var s = t.GetStream();
            t.ReceiveTimeout = 6000;
            t.SendTimeout = 6000;
            // SOCKS5 greeting: version 5, one method offered, method 0 (no authentication); the
            // server must answer with version 5 and method 0.
            s.Write(new byte[] { 0x05, 0x01, 0x00 }, 0, 3);
            s.Flush();
            var resp2 = new byte[2];
            ReadFully(s, resp2);
            if (resp2[0] != 0x05 || resp2[1] != 0x00) throw new IOException("socks auth rejected");

            var hb = Encoding.ASCII.GetBytes(host);
            if (hb.Length > 255) throw new IOException("host too long");
            using var ms = new MemoryStream();
            // The CONNECT request uses address type 3 (domain name) with length-prefixed host
            // bytes, so the SOCKS server resolves the name; the port follows big-endian, so 443
            // becomes 0x01 0xBB.
            ms.Write(new byte[] { 0x05, 0x01, 0x00, 0x03, (byte)hb.Length });
            ms.Write(hb);
            ms.Write(new byte[] { (byte)(port >> 8), (byte)(port & 0xff) });
            var req = ms.ToArray();
            s.Write(req, 0, req.Length);
            s.Flush();

            var head = new byte[4];
            ReadFully(s, head);
            if (head[0] != 0x05) throw new IOException("bad socks reply");
            if (head[1] != 0x00) throw new IOException("socks connect failed: " + head[1]);
            // The reply's bound address is drained so the stream starts at tunnel data: type 1 is
            // 4 address bytes plus 2 port bytes, type 3 is a length byte then that many plus 2,
            // and type 4 is 16 plus 2.
            switch (head[3])
            {
                case 0x01: ReadFully(s, new byte[6]); break;
                case 0x03:
                    var l = new byte[1];
                    ReadFully(s, l);
                    ReadFully(s, new byte[l[0] + 2]);
                    break;
                case 0x04: ReadFully(s, new byte[18]); break;
                default: throw new IOException("bad atyp");
            }

            // Timeout'ları kaldır; uzun süren trafikte bloklama olmasın.
            // Zaman aşımı yalnız connect/handshake anında geçerli.
            t.ReceiveTimeout = 0;
            t.SendTimeout = 0;
            // NoDelay sends the small writes relayed by Pipe without Nagle batching.
            t.NoDelay = true;
            return t;
        }
        catch { try { t?.Close(); } catch { } return null; }
    }

}
