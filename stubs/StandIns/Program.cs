/*
 * Stand-ins for the outside servers the program talks to and that can't be reached here: Roblox
 * Open Cloud with its users and groups lookups, Spotify's public embed pages and the licence
 * server. One HttpListener on 127.0.0.1 serves all three, routed by path; what they serve lives in
 * standins.json beside this program. Run: dotnet run --project stubs/StandIns -- PORT, then point
 * SELREVIA_ROBLOX_URL, SELREVIA_SPOTIFY_URL and SELREVIA_LICENSE_URL at http://127.0.0.1:PORT.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace SelreVia.StandIns;

public static class StandInServer
{
    public static HttpListener Start(int port)
    {
        var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standins.json"))).RootElement.Clone();
        var roblox = new RobloxStandIn(data.GetProperty("roblox"));
        var spotify = new SpotifyStandIn(data.GetProperty("spotify"));

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch
                {
                    break;
                }
                _ = Task.Run(() => Handle(context, roblox, spotify));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext context, RobloxStandIn roblox, SpotifyStandIn spotify)
    {
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            if (path.StartsWith("/license/")) LicenseStandIn.Handle(context);
            else if (path.StartsWith("/embed/")) spotify.Handle(context);
            else roblox.Handle(context);
        }
        catch (Exception ex)
        {
            Respond(context, 500, JsonSerializer.Serialize(new { message = ex.Message }));
        }
    }

    public static void Respond(HttpListenerContext context, int status, string body, string contentType = "application/json")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        StandInServer.Start(port);
        Console.WriteLine($"Stand-ins listening on http://127.0.0.1:{port}/ (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}
