/*
 * Shared test helpers. LocalServer serves HTTP on a free loopback port and counts requests.
 * Fixture makes fresh temporary folders and builds an update envelope whose signature fails. It
 * also pumps the WinForms message loop until a condition holds or 30 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SysaZa.Tests
{
/// <summary>
/// An update server for one test: HttpListener on 127.0.0.1 with a free port, answering each
/// request in turn with the given handler.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    internal readonly string Root;
    /// <summary>
    /// Incremented on the listener thread before each handler call, so a test can compare counts
    /// once its requests have been taken.
    /// </summary>
    internal int Requests;

    internal LocalServer(Action<HttpListenerContext> handler)
    {
        // Port 0 lets the system choose a free port; the probe is then stopped and that port is
        // reused for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Root + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the serving
                // thread.
                try { context = listener.GetContext(); }
                catch { return; }
                Interlocked.Increment(ref Requests);
                // The response is closed here, so handlers only set status and write. Exceptions
                // from a handler or from closing are swallowed, so the loop goes on to the next
                // request.
                try { handler(context); context.Response.Close(); }
                catch { }
            }
        }) { IsBackground = true }.Start();
    }

    internal static void Send(HttpListenerContext context, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        // Content length is set before writing so the body goes out with a known length.
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    { listener.Close(); }
}

internal static class Fixture
{
    internal const string Refusal = "更新清单验签失败，已停止更新。";

    internal static string Folder()
    {
        // Each call returns a new empty folder named with a GUID; nothing here deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "sysaza-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// An envelope laid out as UpdateTrust.Verify reads it, with a signature of the right length
    /// that is not the publisher's.
    /// </summary>
    internal static string Envelope(Action<Dictionary<string, object>> change = null)
    {
        var json = new JavaScriptSerializer();
        // The payload is serialised and base64-encoded into the envelope, and change edits the
        // outer dictionary before the final serialisation. 384 bytes is the length a 3072-bit RSA
        // signature has.
        var payload = new Dictionary<string, object> { { "schema", 2 }, { "purpose", "AC-EP8-WINDOWS-UPDATE-v2" }, { "channel", "x64" }, { "game", "mir3.exe" }, { "version", 51 }, { "files", new object[0] } };
        var envelope = new Dictionary<string, object>
        {
            { "schema", 2 }, { "algorithm", "RS3072-SHA256-PKCS1-v1_5" }, { "key_id", UpdateTrust.KeyId },
            { "payload", Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(payload))) },
            { "signature", Convert.ToBase64String(new byte[384]) }
        };
        if (change != null) change(envelope);
        return json.Serialize(envelope);
    }

    internal static void Pump(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < 30)
        {
            // DoEvents runs queued window messages and timers on this thread, so UI updates posted
            // by background work land while the test waits. Callers assert afterwards, because
            // reaching 30 seconds simply returns.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
}
