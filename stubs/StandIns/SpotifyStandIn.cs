/*
 * Stands in for Spotify's public embed pages (/embed/track|playlist|album/{id}): each page carries
 * its entity as JSON in a __NEXT_DATA__ script, with the name, artists, duration in milliseconds
 * and, for a playlist or album, the track list. Tracks, playlists and albums come from the
 * "spotify" part of standins.json; anything else answers 404.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelreVia.StandIns;

public class SpotifyStandIn
{
    private readonly JsonElement _data;

    public SpotifyStandIn(JsonElement data)
    {
        _data = data;
    }

    public void Handle(HttpListenerContext context)
    {
        var segments = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        JsonObject? entity = segments.Length == 3 ? BuildEntity(segments[1], segments[2]) : null;
        if (entity == null)
        {
            StandInServer.Respond(context, 404, "<html><body>Page not found</body></html>", "text/html");
            return;
        }

        var nextData = new JsonObject
        {
            ["props"] = new JsonObject { ["pageProps"] = new JsonObject { ["state"] = new JsonObject { ["data"] = new JsonObject { ["entity"] = entity } } } }
        };
        string html = "<!DOCTYPE html><html><head><title>Spotify Embed</title></head><body><div id=\"__next\"></div>" +
                      $"<script id=\"__NEXT_DATA__\" type=\"application/json\">{nextData.ToJsonString()}</script></body></html>";
        StandInServer.Respond(context, 200, html, "text/html");
    }

    private JsonObject? BuildEntity(string kind, string id)
    {
        if (kind == "track") return Track(id);
        if ((kind != "playlist" && kind != "album") || !_data.GetProperty(kind + "s").TryGetProperty(id, out var collection)) return null;

        var entity = JsonNode.Parse(collection.GetRawText())!.AsObject();
        var trackIds = entity["tracks"]!.AsArray().Select(t => t!.GetValue<string>()).ToList();
        entity.Remove("tracks");
        entity["type"] = kind;
        entity["id"] = id;
        entity["trackList"] = new JsonArray(trackIds.Select(t => (JsonNode?)Track(t)).ToArray());
        return entity;
    }

    private JsonObject? Track(string id)
    {
        if (!_data.GetProperty("tracks").TryGetProperty(id, out var track)) return null;
        var entity = JsonNode.Parse(track.GetRawText())!.AsObject();
        entity["type"] = "track";
        entity["id"] = id;
        return entity;
    }
}
