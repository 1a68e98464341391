using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorteRen;

/// <summary>
/// Represents an item (file or folder) on Google Drive.
/// </summary>
public sealed record DriveItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("is_dir")] bool IsDir,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modified_time")] string ModifiedTime,
    [property: JsonPropertyName("mime_type")] string MimeType,
    [property: JsonPropertyName("web_view_link")] string WebViewLink,
    [property: JsonPropertyName("can_download")] bool CanDownload = true,
    [property: JsonPropertyName("is_google_doc")] bool IsGoogleDoc = false,
    [property: JsonPropertyName("safe_transfer")] bool SafeTransfer = false,
    [property: JsonPropertyName("safe_encrypted")] bool SafeEncrypted = false
);

/// <summary>
/// Lightweight record used in download requests.
/// </summary>
public sealed record DriveRef(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("is_dir")] bool IsDir
);

/// <summary>
/// Payload for a download request.
/// </summary>
public sealed record DownloadRequest(
    [property: JsonPropertyName("items")] List<DriveRef> Items,
    [property: JsonPropertyName("dest_dir")] string DestDir,
    [property: JsonPropertyName("profile_id")] string ProfileId,
    [property: JsonPropertyName("safe")] SafeOptions? Safe = null,
    [property: JsonPropertyName("overwrite")] bool Overwrite = false,
    [property: JsonPropertyName("queue_count")] int QueueCount = 2
);
