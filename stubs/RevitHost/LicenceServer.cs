/*
 * Stand-in for the licence server, on this machine at the licence URL's setting
 * (DOORFRAMING_LICENCE_URL, by default on 127.0.0.1). It refuses every request.
 */
using System;
using System.Net;
using System.Threading;

public sealed class LicenceServer : IDisposable
{
    readonly HttpListener listener = new();

    public static LicenceServer Start(string url)
    {
        LicenceServer server = new();
        server.listener.Prefixes.Add(url);
        try { server.listener.Start(); }
        catch (HttpListenerException) { return server; }
        new Thread(server.Serve) { IsBackground = true }.Start();
        return server;
    }

    void Serve()
    {
        try
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
        }
        catch (Exception) when (!listener.IsListening) { }
    }

    public void Dispose()
    {
        if (listener.IsListening) listener.Stop();
    }
}
