/*
 * Stand-in for the release server, for trying the update check on this machine: it answers every
 * GET on 127.0.0.1:<port> with the JSON in the release file (by default latest.json beside this
 * file), read anew on each request, so editing the file changes the newest release it offers.
 * Start: dotnet run --project stubs/update-server -- <port> [release-file]
 */
using System.Net;
using System.Text;

namespace UpdateServer;

public static class ReleaseServer
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        string file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "latest.json");
        using var listener = Start(port, file);
        Console.WriteLine($"Serving {file} on http://127.0.0.1:{port}/ (Ctrl+C ends)");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1 only and serves the release file until the listener is stopped.</summary>
    public static HttpListener Start(int port, string releaseFile)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                byte[] body = Encoding.UTF8.GetBytes(File.ReadAllText(releaseFile));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
