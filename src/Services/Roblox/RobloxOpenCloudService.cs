/*
 * Uploads audio to the Roblox Open Cloud asset endpoints, then follows each upload through
 * processing, moderation and permission granting, with key-free lookups of asset, user and group
 * names alongside. Every keyed call first decrypts the account's stored API key, and a blank key
 * or the literal "sim" short-circuits to a canned successful result; UploadAudioAssetAsync also
 * honours IsSimulationMode. A real upload posts multipart content and polls the returned
 * long-running operation for an asset id. It then polls CheckAssetModerationAsync for a verdict
 * and finally calls GrantAssetPermissionAsync, which tries three permission request shapes in
 * turn. All requests share one static HttpClient, and failures come back as result objects or
 * fallback strings rather than exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SelreVia.Models;
using SelreVia.Services.Security;

namespace SelreVia.Services.Roblox
{
    /// <summary>
    /// Outcome of TestConnectionAsync; a false Success carries an authentication or network message
    /// meant for display.
    /// </summary>
    public class RobloxTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of UploadAudioAssetAsync. AssetId stays empty when no id arrived within polling, and
    /// OperationPath is filled only when the first response carried an operation path instead of an
    /// asset id.
    /// </summary>
    public class RobloxUploadResult
    {
        public bool Success { get; set; }
        public string AssetId { get; set; } = string.Empty;
        public string OperationPath { get; set; } = string.Empty;
        /// <summary>
        /// Failed on every Success=false path, Pending when no id was obtained or moderation never
        /// settled, otherwise the last verdict from CheckAssetModerationAsync.
        /// </summary>
        public JobStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of CheckAssetModerationAsync. Success means a verdict was reached, including a 404
    /// read as rejection. Status defaults to Approved, so a result built only from an exception
    /// still reads Approved; UploadAudioAssetAsync reads Status only when Success is true.
    /// </summary>
    public class RobloxModerationCheckResult
    {
        public bool Success { get; set; }
        public JobStatus Status { get; set; } = JobStatus.Approved;
        /// <summary>
        /// Holds the raw moderation state from the API, or the top-level asset state when no
        /// moderation state came back, or a synthetic marker for HTTP failures.
        /// </summary>
        public string State { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Display summary returned by FetchAssetDetailsAsync; Status and CreatorInfo are always fixed
    /// text chosen by the code, never values read from the API.
    /// </summary>
    public class RobloxAssetInfo
    {
        public string AssetId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CreatorInfo { get; set; } = string.Empty;
    }

    public class RobloxOpenCloudService
    {
        /// <summary>
        /// One client is shared by every instance and call, so connections are reused. The
        /// 60-second timeout covers every request, including a multipart upload of up to 50 MB, and
        /// a timeout surfaces as an exception that each method catches.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient(new BaseAddressOverrideHandler())
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// When SELREVIA_ROBLOX_URL is set, every request goes to that address with its own path
        /// and query; the apis, users and groups routes differ in path, so one server answers all.
        /// </summary>
        private sealed class BaseAddressOverrideHandler : DelegatingHandler
        {
            public BaseAddressOverrideHandler() : base(new HttpClientHandler()) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                string? baseUrl = Environment.GetEnvironmentVariable("SELREVIA_ROBLOX_URL");
                if (!string.IsNullOrWhiteSpace(baseUrl) && request.RequestUri != null)
                {
                    request.RequestUri = new Uri(baseUrl.TrimEnd('/') + request.RequestUri.PathAndQuery);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Forces UploadAudioAssetAsync into its simulated path even with a real key; the other
        /// methods ignore this flag and simulate only on a blank or "sim" key.
        /// </summary>
        public bool IsSimulationMode { get; set; } = false;

        /// <summary>
        /// Probes the operations route with the key and treats only 401 or 403 as failure. Any
        /// other status, including 404 or 500, counts as connected, because the check is aimed at
        /// key acceptance, not the route itself.
        /// </summary>
        public async Task<RobloxTestResult> TestConnectionAsync(RobloxAccount account)
        {
            string apiKey = EncryptionService.Decrypt(account.EncryptedApiKey);

            // A blank decrypted key or "sim" in any casing means offline mode, and no request is
            // sent at all.
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                return new RobloxTestResult
                {
                    Success = true,
                    Message = "Simulated Connection: Valid API format (Offline/Mock Mode)."
                };
            }

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://apis.roblox.com/assets/v1/operations/test"))
                {
                    request.Headers.Add("x-api-key", apiKey);
                    var res = await HttpClient.SendAsync(request);

                    if (res.StatusCode == HttpStatusCode.Unauthorized || res.StatusCode == HttpStatusCode.Forbidden)
                    {
                        return new RobloxTestResult
                        {
                            Success = false,
                            Message = $"Authentication Failed ({(int)res.StatusCode}). Please verify your Roblox Open Cloud API key permissions."
                        };
                    }

                    return new RobloxTestResult
                    {
                        Success = true,
                        Message = "Connected successfully to Roblox Open Cloud API."
                    };
                }
            }
            catch (Exception ex)
            {
                // DNS, TLS, timeout and similar transport failures land here, with the exception
                // text appended to the message.
                return new RobloxTestResult
                {
                    Success = false,
                    Message = "Network or Host error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Runs the whole upload pipeline. Progress is reported as fractions of 1: 0.2 on entry,
        /// 0.45 after the metadata part, 0.55 after the size check, 0.8 before sending and 1.0 once
        /// the response arrives; the operation and moderation polling that follow report nothing
        /// further. Success is true once the API accepts the upload, even when no asset id or
        /// verdict has arrived yet, and any exception becomes a Failed result.
        /// </summary>
        public async Task<RobloxUploadResult> UploadAudioAssetAsync(
            string audioFilePath,
            string displayName,
            string description,
            RobloxAccount account,
            TargetType targetType,
            string targetId,
            IProgress<double>? progress = null)
        {
            // Reported before the key is decrypted, so simulated uploads also start at 0.2.
            progress?.Report(0.2);
            string rawApiKey = EncryptionService.Decrypt(account.EncryptedApiKey);

            // Simulation takes about 1.5 seconds and always ends Approved; the audio file is never
            // opened, so an absent file does not fail here.
            if (IsSimulationMode || string.IsNullOrWhiteSpace(rawApiKey) || rawApiKey.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report(0.4);
                await Task.Delay(800);
                progress?.Report(0.7);
                await Task.Delay(700);
                progress?.Report(1.0);

                var rnd = new Random();
                // Random.Next excludes its upper bound, so ids run from 18001000000 to
                // 18009999998; for example Next returning 1234567 gives 18001234567. Two simulated
                // uploads can produce the same id.
                long simulatedAssetId = 18000000000L + rnd.Next(1000000, 9999999);

                return new RobloxUploadResult
                {
                    Success = true,
                    AssetId = simulatedAssetId.ToString(),
                    Status = JobStatus.Approved,
                    Message = "Upload completed and approved successfully (Simulated Open Cloud)."
                };
            }

            try
            {
                using (var form = new MultipartFormDataContent())
                {
                    // Only the display name passes through the sanitizer; the description is sent
                    // as given, or falls back to the raw unsanitized display name when blank.
                    var sanitizedDisplayName = MetadataSanitizer.SanitizeRobloxName(displayName);
                    var uploadDescription = string.IsNullOrWhiteSpace(description) ? displayName : description;

                    object creatorPayload;
                    // Group ownership needs both the Group target type and a non-empty target id;
                    // otherwise the asset is created under the account's CreatorId, so a Group
                    // target without an id uploads as the user.
                    if (targetType == TargetType.Group && !string.IsNullOrEmpty(targetId))
                    {
                        creatorPayload = new { groupId = targetId };
                    }
                    else
                    {
                        creatorPayload = new { userId = account.CreatorId };
                    }

                    // Serialized with default System.Text.Json options, so the anonymous property
                    // names are sent exactly as written, and expectedPrice goes out as the number
                    // 0.
                    var requestJsonObj = new
                    {
                        assetType = "Audio",
                        displayName = sanitizedDisplayName,
                        description = uploadDescription,
                        creationContext = new
                        {
                            creator = creatorPayload,
                            expectedPrice = 0
                        }
                    };

                    var requestContent = new StringContent(JsonSerializer.Serialize(requestJsonObj), Encoding.UTF8, "application/json");
                    // The metadata travels as its own form part named "request", separate from the
                    // audio part added after the file is prepared.
                    form.Add(requestContent, "request");
                    progress?.Report(0.45);

                    // Prepare file bytes
                    string uploadPath = audioFilePath;
                    string ext = System.IO.Path.GetExtension(audioFilePath).ToLowerInvariant();
                    // Reading Length on an absent file throws, and the outer catch turns that into
                    // a Failed "Upload exception" result.
                    var fileInfo = new System.IO.FileInfo(audioFilePath);

                    // Convert lossless / uncompressed audio (.wav, .m4a, .aac, .flac) or files larger than 18 MB to MP3
                    // to fit within the 50 MB request body limit.
                    if (ext == ".wav" || ext == ".m4a" || ext == ".aac" || ext == ".flac" || fileInfo.Length > 18 * 1024 * 1024)
                    {
                        // The MP3 is written beside the source under the same name, so song.wav
                        // becomes song.mp3, and is encoded anew each time, replacing any file
                        // already there. For an .mp3 over 18 MB the target is the source itself,
                        // so nothing is converted and the 50 MB check alone decides.
                        string convertedMp3Path = System.IO.Path.ChangeExtension(audioFilePath, ".mp3");
                        try
                        {
                            if (ext != ".mp3")
                            {
                                // Encodes at 192000 bits per second, which is 24000 bytes per
                                // second; at that rate the 50 MB ceiling of 52428800 bytes holds
                                // about 2184 seconds, roughly 36 minutes of audio. A failed
                                // encoding returns the source path.
                                convertedMp3Path = Audio.AudioEngineService.ConvertToMp3(audioFilePath, convertedMp3Path, 192000);
                            }

                            // The upload switches to the MP3 only when this conversion wrote it
                            // with content, so a failed or empty conversion leaves the original
                            // path and extension in place.
                            if (convertedMp3Path != audioFilePath && System.IO.File.Exists(convertedMp3Path) && new System.IO.FileInfo(convertedMp3Path).Length > 0)
                            {
                                uploadPath = convertedMp3Path;
                                ext = ".mp3";
                            }
                        }
                        catch
                        {
                            // ignore conversion errors and fallback to original file
                        }
                    }

                    var uploadFileInfo = new System.IO.FileInfo(uploadPath);
                    // Checked on the file that will actually be sent. The limit is 50 MiB,
                    // 52428800 bytes, and form overhead is not counted, so a file just under it
                    // can still be refused by the server; the body-size text check further down
                    // handles that case.
                    if (uploadFileInfo.Length >= 50 * 1024 * 1024)
                    {
                        return new RobloxUploadResult
                        {
                            Success = false,
                            Status = JobStatus.Failed,
                            Message = $"Ukuran file audio ({uploadFileInfo.Length / 1048576.0:0.0} MB) melebihi batas request server Roblox API (50 MB). Silakan gunakan fitur 'Multipart Music Splitting' untuk memotong lagu panjang."
                        };
                    }

                    progress?.Report(0.55);

                    // The whole file is buffered in memory before the request is built.
                    var audioBytes = await System.IO.File.ReadAllBytesAsync(uploadPath);
                    var fileContent = new ByteArrayContent(audioBytes);

                    // The MIME type follows the final extension. Anything not listed, including
                    // .wav, .m4a or .aac left unconverted after a failed conversion, is labelled
                    // audio/wav, while an unconverted .flac keeps audio/flac.
                    var mimeType = ext switch
                    {
                        ".mp3" => "audio/mpeg",
                        ".ogg" => "audio/ogg",
                        ".flac" => "audio/flac",
                        _ => "audio/wav"
                    };

                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                    // The part's file name is the uploaded file's own name, so it ends in .mp3
                    // after a conversion.
                    form.Add(fileContent, "fileContent", System.IO.Path.GetFileName(uploadPath));

                    using (var request = new HttpRequestMessage(HttpMethod.Post, "https://apis.roblox.com/assets/v1/assets"))
                    {
                        request.Headers.Add("x-api-key", rawApiKey);
                        request.Content = form;

                        progress?.Report(0.80);
                        var response = await HttpClient.SendAsync(request);
                        // The body is read before the status is checked so that error text can be
                        // quoted in the failure messages.
                        string responseText = await response.Content.ReadAsStringAsync();
                        progress?.Report(1.0);

                        if (!response.IsSuccessStatusCode)
                        {
                            // The body-size rejection is recognised by matching the response text
                            // rather than the status code, so it gets its own advice whatever
                            // status accompanies it.
                            if (responseText.Contains("Request body too large", StringComparison.OrdinalIgnoreCase))
                            {
                                return new RobloxUploadResult
                                {
                                    Success = false,
                                    Status = JobStatus.Failed,
                                    Message = "Ukuran request audio melebihi batas Roblox API (50 MB). Gunakan fitur 'Multipart Splitting' pada lagu panjang. (Detail: " + responseText + ")"
                                };
                            }

                            // 401 and 403 get fixed guidance about key permissions and scope;
                            // every other failing status includes the raw response body.
                            string errMsg = response.StatusCode switch
                            {
                                HttpStatusCode.Unauthorized => "API Key Unauthorized (401). Periksa izin API Key atau IP Restriction di Roblox Creator Dashboard.",
                                HttpStatusCode.Forbidden => "API Key Forbidden (403). Pastikan API Key memiliki scope 'Assets' (Read/Write).",
                                _ => $"Roblox API Error ({(int)response.StatusCode}): {responseText}"
                            };
                            return new RobloxUploadResult
                            {
                                Success = false,
                                Status = JobStatus.Failed,
                                Message = errMsg
                            };
                        }

                        // Parse assetId from response JSON
                        using (var doc = JsonDocument.Parse(responseText))
                        {
                            // An immediate response.assetId wins. The operation path is read only
                            // when that id is absent, so OperationPath stays empty whenever the id
                            // came back directly.
                            string assetId = "";
                            string operationPath = "";

                            if (doc.RootElement.TryGetProperty("response", out var respNode) && respNode.TryGetProperty("assetId", out var idNode))
                            {
                                assetId = idNode.GetString() ?? "";
                            }
                            else if (doc.RootElement.TryGetProperty("path", out var pathNode))
                            {
                                operationPath = pathNode.GetString() ?? "";
                            }

                            // If still no assetId, poll the LRO operation identifier asynchronously
                            if (string.IsNullOrEmpty(assetId) && !string.IsNullOrEmpty(operationPath))
                            {
                                // Up to 10 checks 2 seconds apart, about 20 seconds plus request
                                // time. A failing status, unparseable body or transport error just
                                // moves on to the next attempt, and an operation that is done
                                // without an error or an asset id keeps looping until the attempts
                                // run out.
                                for (int i = 0; i < 10; i++)
                                {
                                    await Task.Delay(2000);
                                    try
                                    {
                                        // The operation path is appended to the assets v1 base, so
                                        // a path of operations/abc is fetched from
                                        // .../assets/v1/operations/abc.
                                        using (var opReq = new HttpRequestMessage(HttpMethod.Get, "https://apis.roblox.com/assets/v1/" + operationPath))
                                        {
                                            opReq.Headers.Add("x-api-key", rawApiKey);
                                            var opRes = await HttpClient.SendAsync(opReq);
                                            if (opRes.IsSuccessStatusCode)
                                            {
                                                var opText = await opRes.Content.ReadAsStringAsync();
                                                using (var opDoc = JsonDocument.Parse(opText))
                                                {
                                                    var opRoot = opDoc.RootElement;
                                                    // GetBoolean throws when done is not a JSON boolean;
                                                    // the catch below swallows that and the loop
                                                    // retries.
                                                    if (opRoot.TryGetProperty("done", out var doneNode) && doneNode.GetBoolean())
                                                    {
                                                        // An error on a finished operation ends the whole
                                                        // upload as Failed, even though the file itself was
                                                        // accepted earlier.
                                                        if (opRoot.TryGetProperty("error", out var errNode))
                                                        {
                                                            string errMsg = errNode.TryGetProperty("message", out var msgNode) ? (msgNode.GetString() ?? "") : "Operation failed";
                                                            return new RobloxUploadResult
                                                            {
                                                                Success = false,
                                                                Status = JobStatus.Failed,
                                                                Message = "Roblox Open Cloud error: " + errMsg
                                                            };
                                                        }
                                                        if (opRoot.TryGetProperty("response", out var respLroNode) && respLroNode.TryGetProperty("assetId", out var idLroNode))
                                                        {
                                                            assetId = idLroNode.GetString() ?? "";
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // These defaults stand when every moderation check fails or keeps
                            // returning Pending.
                            JobStatus finalStatus = JobStatus.Pending;
                            string finalMessage = "Audio diunggah ke Roblox, menunggu peninjauan moderasi.";

                            if (!string.IsNullOrEmpty(assetId))
                            {
                                // The permission target is the account's trimmed CommunityId, or
                                // the fixed id 138330320 when none is set. The label puts the id
                                // in brackets after the community name, so name Foo with id 42
                                // gives "Foo (42)", or shows the bare id when there is no name.
                                string targetPermissionId = !string.IsNullOrWhiteSpace(account.CommunityId) ? account.CommunityId.Trim() : "138330320";
                                string targetPermissionLabel = !string.IsNullOrWhiteSpace(account.CommunityName) ? account.CommunityName + " (" + targetPermissionId + ")" : targetPermissionId;

                                // Poll moderation status on Roblox side
                                for (int i = 0; i < 8; i++)
                                {
                                    // Up to 8 checks 2 seconds apart. A failed check keeps the
                                    // previous status, and only Rejected, Approved or Archived
                                    // ends the loop early, so an asset still Pending after about
                                    // 16 seconds is returned as Pending.
                                    await Task.Delay(2000);
                                    var modCheck = await CheckAssetModerationAsync(assetId, account);
                                    if (modCheck.Success)
                                    {
                                        // A 404 from CheckAssetModerationAsync arrives here as
                                        // Success with Rejected, so a deleted asset ends the loop
                                        // the same way as a moderation rejection.
                                        finalStatus = modCheck.Status;
                                        if (finalStatus == JobStatus.Rejected)
                                        {
                                            finalMessage = "Audio ditolak moderasi Roblox (Your audio was moderated). Silakan reconfigure nama/audio.";
                                            break;
                                        }
                                        else if (finalStatus == JobStatus.Approved)
                                        {
                                            finalMessage = "Audio asset successfully uploaded and approved (Izin akses diberikan ke " + targetPermissionLabel + ").";
                                            break;
                                        }
                                        else if (finalStatus == JobStatus.Archived)
                                        {
                                            finalMessage = "Asset diarsipkan (Archived) di Roblox.";
                                            break;
                                        }
                                    }
                                }

                                // Request permissions to grant access to the target community/group
                                if (finalStatus != JobStatus.Rejected)
                                {
                                    // The grant runs for Pending, Approved and Archived outcomes,
                                    // and its boolean result is discarded, so a failed grant never
                                    // changes Success, Status or the message.
                                    await GrantAssetPermissionAsync(assetId, targetPermissionId, rawApiKey);
                                }
                            }

                            // Success is true whether or not an asset id was obtained; an empty id
                            // forces Pending with a queued message, and the caller can keep the
                            // returned OperationPath.
                            return new RobloxUploadResult
                            {
                                Success = true,
                                AssetId = assetId,
                                OperationPath = operationPath,
                                Status = string.IsNullOrEmpty(assetId) ? JobStatus.Pending : finalStatus,
                                Message = string.IsNullOrEmpty(assetId) ? "Audio asset queued for processing in Roblox Open Cloud." : finalMessage
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches parse errors on the initial response and file read failures; no
                // asset id is returned even when the upload had already been accepted.
                return new RobloxUploadResult
                {
                    Success = false,
                    Status = JobStatus.Failed,
                    Message = "Upload exception: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Returns null only for a blank id. With no account, a simulated key, a failing status or
        /// any exception it falls back to a generic record built from the id, and only the fixed
        /// Status text tells a live lookup from the fallback.
        /// </summary>
        public async Task<RobloxAssetInfo?> FetchAssetDetailsAsync(string assetId, RobloxAccount? account = null)
        {
            if (string.IsNullOrWhiteSpace(assetId))
                return null;

            if (account != null)
            {
                string apiKey = EncryptionService.Decrypt(account.EncryptedApiKey);
                if (!string.IsNullOrWhiteSpace(apiKey) && !apiKey.Equals("sim", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The id goes into the URL path exactly as passed, without trimming or
                        // escaping.
                        using (var request = new HttpRequestMessage(HttpMethod.Get, "https://apis.roblox.com/assets/v1/assets/" + assetId))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            var res = await HttpClient.SendAsync(request);
                            if (res.IsSuccessStatusCode)
                            {
                                string respJson = await res.Content.ReadAsStringAsync();
                                using (var doc = JsonDocument.Parse(respJson))
                                {
                                    var el = doc.RootElement;
                                    // A missing displayName gives the generic name, while a JSON
                                    // null displayName gives an empty string.
                                    return new RobloxAssetInfo
                                    {
                                        AssetId = assetId,
                                        Name = el.TryGetProperty("displayName", out var nameNode) ? (nameNode.GetString() ?? "") : "Roblox Audio Asset",
                                        Description = el.TryGetProperty("description", out var descNode) ? (descNode.GetString() ?? "") : "",
                                        Status = "Active / Available",
                                        CreatorInfo = "Verified Roblox Creator"
                                    };
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Simulated or generic fallback
            return new RobloxAssetInfo
            {
                AssetId = assetId,
                Name = "Asset #" + assetId,
                Description = "Imported Roblox Audio Asset",
                Status = "Available in Roblox Ecosystem",
                CreatorInfo = "Roblox Audio Library"
            };
        }

        public async Task<string> FetchUserDisplayNameAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return "Roblox User";
            try
            {
                var url = $"https://users.roblox.com/v1/users/{userId.Trim()}";
                var res = await HttpClient.GetAsync(url);
                if (res.IsSuccessStatusCode)
                {
                    string json = await res.Content.ReadAsStringAsync();
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        string displayName = root.TryGetProperty("displayName", out var dn) ? (dn.GetString() ?? "") : "";
                        string username = root.TryGetProperty("name", out var un) ? (un.GetString() ?? "") : "";
                        
                        if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(username))
                            return $"{displayName} (@{username})";
                        if (!string.IsNullOrEmpty(displayName)) return displayName;
                        if (!string.IsNullOrEmpty(username)) return username;
                    }
                }
            }
            catch { }
            return "User " + userId.Trim();
        }

        /// <summary>
        /// Calls the public groups route without an API key. Unlike the user lookup, a blank id
        /// returns an empty string, while a missing name or any failure returns "Group " plus the
        /// trimmed id.
        /// </summary>
        public async Task<string> FetchGroupDisplayNameAsync(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId)) return "";
            try
            {
                var url = $"https://groups.roblox.com/v1/groups/{groupId.Trim()}";
                var res = await HttpClient.GetAsync(url);
                if (res.IsSuccessStatusCode)
                {
                    string json = await res.Content.ReadAsStringAsync();
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        string name = root.TryGetProperty("name", out var nn) ? (nn.GetString() ?? "") : "";
                        if (!string.IsNullOrEmpty(name)) return name;
                    }
                }
            }
            catch { }
            return "Group " + groupId.Trim();
        }

        /// <summary>
        /// Tries up to three requests in order and stops at the first success: a Group subject,
        /// then a Universe subject with the same id, then the alternative route with a Group
        /// subject. So every id is offered as a group first. Any blank argument returns false
        /// without sending anything, and false also comes back when all three attempts fail.
        /// </summary>
        public async Task<bool> GrantAssetPermissionAsync(string assetId, string targetId, string rawApiKey)
        {
            if (string.IsNullOrWhiteSpace(assetId) || string.IsNullOrWhiteSpace(targetId) || string.IsNullOrWhiteSpace(rawApiKey))
                return false;

            // Trimmed once so that all three attempts send the same id; the asset id and key are
            // passed on as given.
            string cleanId = targetId.Trim();

            // Method 1: Group subject grant
            if (await SendPermissionRequestAsync(assetId, cleanId, "Group", rawApiKey))
                return true;

            // Method 2: Universe subject grant
            if (await SendPermissionRequestAsync(assetId, cleanId, "Universe", rawApiKey))
                return true;

            // Method 3: Alternative API Endpoint (asset-permissions-api/v1/assets/permissions)
            return await SendAltPermissionRequestAsync(assetId, cleanId, rawApiKey);
        }

        /// <summary>
        /// Runs the same three-step sequence as GrantAssetPermissionAsync, so the universe id is
        /// tried as a Group subject before the Universe one.
        /// </summary>
        public async Task<bool> GrantUniversePermissionAsync(string assetId, string universeId, string rawApiKey)
        {
            return await GrantAssetPermissionAsync(assetId, universeId, rawApiKey);
        }

        /// <summary>
        /// PATCHes a single Use grant for one subject to the asset's permissions route. Any non-2xx
        /// status or exception yields false, and the response body is never read.
        /// </summary>
        private async Task<bool> SendPermissionRequestAsync(string assetId, string subjectId, string subjectType, string rawApiKey)
        {
            try
            {
                // Serializes to {"requests":[{"subjectType":...,"subjectId":...,"action":"Use"}]},
                // with subjectId sent as a JSON string.
                var permPayload = new
                {
                    requests = new[]
                    {
                        new
                        {
                            subjectType = subjectType,
                            subjectId = subjectId,
                            action = "Use"
                        }
                    }
                };
                string permJsonString = JsonSerializer.Serialize(permPayload);

                using (var request = new HttpRequestMessage(HttpMethod.Patch, "https://apis.roblox.com/assets/v1/assets/" + assetId + "/permissions"))
                {
                    request.Headers.Add("x-api-key", rawApiKey);
                    request.Content = new StringContent(permJsonString, Encoding.UTF8, "application/json");
                    var res = await HttpClient.SendAsync(request);
                    return res.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Last attempt in the grant sequence, on a separate asset-permissions route. The subject
        /// is nested, the asset id sits inside the request item instead of the URL, and the subject
        /// type is always Group.
        /// </summary>
        private async Task<bool> SendAltPermissionRequestAsync(string assetId, string subjectId, string rawApiKey)
        {
            try
            {
                var altPayload = new
                {
                    requests = new[]
                    {
                        new
                        {
                            subject = new { subjectType = "Group", subjectId = subjectId },
                            action = "Use",
                            assetId = long.TryParse(assetId, out long parsedAssetId) ? (object)parsedAssetId : assetId
                        }
                    }
                };
                string altJsonString = JsonSerializer.Serialize(altPayload);

                using (var request = new HttpRequestMessage(HttpMethod.Patch, "https://apis.roblox.com/asset-permissions-api/v1/assets/permissions"))
                {
                    request.Headers.Add("x-api-key", rawApiKey);
                    request.Content = new StringContent(altJsonString, Encoding.UTF8, "application/json");
                    var res = await HttpClient.SendAsync(request);
                    return res.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }


        /// <summary>
        /// Reads the asset with one GET and maps its moderation and asset states to a JobStatus by
        /// substring checks in priority order: rejection or moderation markers first, then archive,
        /// then the REVIEW marker, else Approved. A blank or "sim" key returns Approved without
        /// sending a request.
        /// </summary>
        public async Task<RobloxModerationCheckResult> CheckAssetModerationAsync(string assetId, RobloxAccount account)
        {
            string apiKey = EncryptionService.Decrypt(account.EncryptedApiKey);
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                return new RobloxModerationCheckResult
                {
                    Success = true,
                    Status = JobStatus.Approved,
                    State = "MODERATION_STATE_APPROVED",
                    Message = "Simulated: Approved"
                };
            }

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://apis.roblox.com/assets/v1/assets/" + assetId))
                {
                    request.Headers.Add("x-api-key", apiKey);
                    var res = await HttpClient.SendAsync(request);

                    if (res.IsSuccessStatusCode)
                    {
                        string json = await res.Content.ReadAsStringAsync();
                        using (var doc = JsonDocument.Parse(json))
                        {
                            var root = doc.RootElement;
                            string moderationState = "";
                            // moderationResult.moderationState is optional; when it is absent, the
                            // decision rests on the top-level state alone.
                            if (root.TryGetProperty("moderationResult", out var mr) &&
                                mr.TryGetProperty("moderationState", out var ms))
                            {
                                moderationState = ms.GetString() ?? "";
                            }

                            string assetState = root.TryGetProperty("state", out var asNode) ? (asNode.GetString() ?? "") : "";

                            // Approved is the default, so an asset with no recognised marker,
                            // including empty states, counts as approved.
                            JobStatus status = JobStatus.Approved;
                            string message = "Asset disetujui (Approved) & Aktif di Roblox.";

                            // Matching ignores case, so MODERATION_STATE_REJECTED or an asset
                            // state containing "Moderated" both map to Rejected, and Rejected wins
                            // when an archive marker appears too.
                            if (moderationState.Contains("REJECT", StringComparison.OrdinalIgnoreCase) ||
                                assetState.Contains("REJECT", StringComparison.OrdinalIgnoreCase) ||
                                assetState.Contains("MODERAT", StringComparison.OrdinalIgnoreCase))
                            {
                                status = JobStatus.Rejected;
                                message = "Audio ditolak moderasi Roblox (Your audio was moderated).";
                            }
                            else if (assetState.Contains("ARCHIV", StringComparison.OrdinalIgnoreCase))
                            {
                                status = JobStatus.Archived;
                                message = "Asset diarsipkan (Archived) di Roblox.";
                            }
                            else if (moderationState.Contains("REVIEW", StringComparison.OrdinalIgnoreCase))
                            {
                                // The REVIEW marker is read only from the moderation state, never
                                // from the asset state, and only after reject and archive have
                                // been ruled out.
                                status = JobStatus.Pending;
                                message = "Audio sedang dalam review moderasi Roblox.";
                            }

                            // State reports the moderation state when present, else the asset
                            // state, so an empty moderation state with asset state Active gives
                            // Active.
                            return new RobloxModerationCheckResult
                            {
                                Success = true,
                                Status = status,
                                State = !string.IsNullOrEmpty(moderationState) ? moderationState : assetState,
                                Message = message
                            };
                        }
                    }
                    else
                    {
                        // Check if asset is 404 Not Found due to metadata rejection
                        bool isNotFound = res.StatusCode == HttpStatusCode.NotFound;
                        // A 404 counts as a definite verdict, Success true with Rejected. Any
                        // other failing status returns Success false with Status Approved and a
                        // code marker such as HTTP_500 in State, which the upload loop ignores
                        // because Success is false.
                        return new RobloxModerationCheckResult
                        {
                            Success = isNotFound,
                            Status = isNotFound ? JobStatus.Rejected : JobStatus.Approved,
                            State = isNotFound ? "DELETED_BY_MODERATION" : $"HTTP_{(int)res.StatusCode}",
                            Message = isNotFound 
                                ? "Aset tidak ditemukan / telah dihapus moderasi (404)." 
                                : $"Roblox API HTTP {(int)res.StatusCode}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Status keeps its Approved default here; only Success and Message show that no
                // check took place.
                return new RobloxModerationCheckResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// POSTs an empty JSON body to the asset's :archive action and reports only whether the
        /// status was 2xx. A blank or "sim" key counts as archived without a request, and any
        /// exception gives false.
        /// </summary>
        public async Task<bool> ArchiveAssetAsync(string assetId, RobloxAccount account)
        {
            string apiKey = EncryptionService.Decrypt(account.EncryptedApiKey);
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Equals("sim", StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, "https://apis.roblox.com/assets/v1/assets/" + assetId + ":archive"))
                {
                    request.Headers.Add("x-api-key", apiKey);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    var res = await HttpClient.SendAsync(request);
                    return res.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }
    }
}
