/*
 * Stands in for Roblox Open Cloud and the key-free users and groups lookups. Asset creation takes
 * the multipart upload (a "request" JSON part and a "fileContent" part), keeps the display name,
 * description, creator and file, and answers with an operation path; the operation reads as done
 * with the new asset id. Assets read back with their state and moderation result, :archive marks
 * one archived, both permission routes accept grants for known assets, and users and groups come
 * from the "roblox" part of standins.json. Every keyed route needs an x-api-key header.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelreVia.StandIns;

public class RobloxStandIn
{
    public class Asset
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string CreatorJson { get; set; } = "";
        public byte[] File { get; set; } = Array.Empty<byte>();
        public string State { get; set; } = "Active";
    }

    /// <summary>
    /// Every asset created since the process started, by id.
    /// </summary>
    public static ConcurrentDictionary<string, Asset> Assets { get; } = new();

    private static readonly ConcurrentDictionary<string, string> Operations = new();
    private static long _lastAssetId = 90000000000;
    private readonly JsonElement _data;

    public RobloxStandIn(JsonElement data)
    {
        _data = data;
    }

    public void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        string method = request.HttpMethod;

        if (method == "GET" && path.StartsWith("/v1/users/"))
        {
            Lookup(context, "users", path["/v1/users/".Length..]);
            return;
        }
        if (method == "GET" && path.StartsWith("/v1/groups/"))
        {
            Lookup(context, "groups", path["/v1/groups/".Length..]);
            return;
        }
        if (string.IsNullOrWhiteSpace(request.Headers["x-api-key"]))
        {
            StandInServer.Respond(context, 401, JsonSerializer.Serialize(new { message = "Missing x-api-key header." }));
            return;
        }

        if (method == "POST" && path == "/assets/v1/assets")
        {
            Create(context);
        }
        else if (method == "GET" && path.StartsWith("/assets/v1/operations/") && Operations.TryGetValue(path["/assets/v1/operations/".Length..], out var operationAssetId))
        {
            // Every known operation reads as done on the first poll, whereas Roblox can report an
            // operation as not done for a while after the upload.
            StandInServer.Respond(context, 200, JsonSerializer.Serialize(new { path = path["/assets/v1/".Length..], done = true, response = new { assetId = operationAssetId } }));
        }
        else if (method == "PATCH" && path == "/asset-permissions-api/v1/assets/permissions")
        {
            // The grant is accepted without reading the body, whereas Roblox checks the request
            // and the caller's rights.
            StandInServer.Respond(context, 200, "{}");
        }
        else if (path.StartsWith("/assets/v1/assets/"))
        {
            AssetRoute(context, method, path["/assets/v1/assets/".Length..]);
        }
        else
        {
            StandInServer.Respond(context, 404, JsonSerializer.Serialize(new { message = "Not found." }));
        }
    }

    private void Lookup(HttpListenerContext context, string kind, string id)
    {
        if (_data.GetProperty(kind).TryGetProperty(id, out var entry))
        {
            StandInServer.Respond(context, 200, entry.GetRawText());
        }
        else
        {
            StandInServer.Respond(context, 404, JsonSerializer.Serialize(new { errors = new[] { new { code = 3, message = "The item is invalid or does not exist." } } }));
        }
    }

    private static void Create(HttpListenerContext context)
    {
        var parts = ReadMultipart(context.Request);
        if (!parts.TryGetValue("request", out var requestPart) || !parts.TryGetValue("fileContent", out var filePart))
        {
            StandInServer.Respond(context, 400, JsonSerializer.Serialize(new { message = "Both the request and fileContent parts are required." }));
            return;
        }

        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(requestPart));
        var root = doc.RootElement;
        var asset = new Asset
        {
            Id = Interlocked.Increment(ref _lastAssetId).ToString(),
            DisplayName = root.GetProperty("displayName").GetString() ?? "",
            Description = root.TryGetProperty("description", out var desc) ? (desc.GetString() ?? "") : "",
            CreatorJson = root.GetProperty("creationContext").GetProperty("creator").GetRawText(),
            File = filePart
        };
        Assets[asset.Id] = asset;

        string operationId = Guid.NewGuid().ToString("N");
        Operations[operationId] = asset.Id;
        StandInServer.Respond(context, 200, JsonSerializer.Serialize(new { path = "operations/" + operationId, operationId, done = false }));
    }

    private static void AssetRoute(HttpListenerContext context, string method, string rest)
    {
        bool archive = method == "POST" && rest.EndsWith(":archive");
        bool permissions = method == "PATCH" && rest.EndsWith("/permissions");
        string id = archive ? rest[..^":archive".Length] : permissions ? rest[..^"/permissions".Length] : rest;

        if (!Assets.TryGetValue(id, out var asset) || !(archive || permissions || method == "GET"))
        {
            StandInServer.Respond(context, 404, JsonSerializer.Serialize(new { message = "Asset not found." }));
            return;
        }
        if (permissions)
        {
            StandInServer.Respond(context, 200, "{}");
            return;
        }
        if (archive) asset.State = "Archived";

        // Moderation is always reported as approved here, whereas Roblox moderates uploaded audio
        // and can report it as pending or rejected.
        StandInServer.Respond(context, 200, JsonSerializer.Serialize(new
        {
            assetId = asset.Id,
            assetType = "Audio",
            displayName = asset.DisplayName,
            description = asset.Description,
            state = asset.State,
            moderationResult = new { moderationState = "MODERATION_STATE_APPROVED" }
        }));
    }

    /// <summary>
    /// Splits a multipart/form-data body into its parts by name. Latin-1 maps each byte to one
    /// character, so the file part's bytes come back unchanged.
    /// </summary>
    private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest request)
    {
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        string text = Encoding.Latin1.GetString(body.ToArray());
        string boundary = "--" + Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;

        var parts = new Dictionary<string, byte[]>();
        foreach (string section in text.Split(boundary))
        {
            int headerEnd = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0) continue;
            var name = Regex.Match(section[..headerEnd], "\\bname=\"?([^\";\r\n]+)\"?");
            if (!name.Success) continue;
            string content = section[(headerEnd + 4)..];
            if (content.EndsWith("\r\n")) content = content[..^2];
            parts[name.Groups[1].Value] = Encoding.Latin1.GetBytes(content);
        }
        return parts;
    }
}
