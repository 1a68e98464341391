/*
 * Checks that request and item records bind from snake_case JSON with default serializer options.
 * One test shows which omitted fields fall back and to what values; the other fills every field
 * and compares the results by value.
 */
using System.Text.Json;

namespace DorteRen.Tests;

public class RequestTests
{
    /// <summary>
    /// Default options apply no naming policy and match names case-sensitively, so snake_case keys
    /// bind only because the types declare those names.
    /// </summary>
    static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    [Fact]
    public void OmittedFieldsTakeDefaults()
    {
        // With safe, overwrite and queue_count missing, the record takes null, false and 2.
        Assert.Equal(new LinkRequest("l", "d", "p", null, false, 2), Parse<LinkRequest>("""{"link":"l","dest_dir":"d","profile_id":"p"}"""));
        Assert.Equal(2, Parse<TransferSettingsRequest>("{}").QueueCount);
        var bulk = Parse<BulkLinkRequest>("""{"dest_dir":"d","profile_id":"p","request_id":"r"}""");
        // Target falls back to "local", while items and safe stay null.
        Assert.Equal(("local", null, null), (bulk.Target, bulk.Items, bulk.Safe));
        Assert.Null(Parse<BulkLinkSelection>("""{"file_id":"f"}""").ResourceKey);
        var download = Parse<DownloadRequest>("""{"items":[],"dest_dir":"d","profile_id":"p"}""");
        Assert.Equal((null, false, 2), (download.Safe, download.Overwrite, download.QueueCount));
    }

    [Fact]
    public void FullJsonBindsEverySnakeCaseField()
    {
        Assert.Equal(new LinkRequest("l", "d", "p", new SafeOptions(), true, 5),
            Parse<LinkRequest>("""{"link":"l","dest_dir":"d","profile_id":"p","safe":{"password":"x"},"overwrite":true,"queue_count":5}"""));
        Assert.Equal(3, Parse<TransferSettingsRequest>("""{"queue_count":3}""").QueueCount);
        Assert.Equal(new BulkLinkPreviewRequest("t", "p", new SafeOptions()), Parse<BulkLinkPreviewRequest>("""{"text":"t","profile_id":"p","safe":{}}"""));
        var bulk = Parse<BulkLinkRequest>("""{"items":[{"file_id":"f","resource_key":"k"}],"dest_dir":"d","profile_id":"p","request_id":"r","target":"drive","safe":{}}""");
        // Items is reused from the parsed value because record equality compares collections by
        // reference; the next line checks their contents.
        Assert.Equal(new BulkLinkRequest(bulk.Items, "d", "p", "r", "drive", new SafeOptions()), bulk);
        Assert.Equal([new BulkLinkSelection("f", "k")], bulk.Items);
        Assert.Equal(new RenameRequest("f", "n"), Parse<RenameRequest>("""{"file_id":"f","name":"n"}"""));
        var download = Parse<DownloadRequest>("""{"items":[{"id":"i","name":"n","size":7,"is_dir":true}],"dest_dir":"d","profile_id":"p","safe":{},"overwrite":true,"queue_count":4}""");
        // Same pattern: the items are compared separately on the next line.
        Assert.Equal(new DownloadRequest(download.Items, "d", "p", new SafeOptions(), true, 4), download);
        Assert.Equal([new DriveRef("i", "n", 7, true)], download.Items);
        // The JSON lists is_dir before size, while the constructor takes them in a different
        // order, so binding has to go by name rather than position.
        Assert.Equal(new DriveItem("i", "n", true, 7, "m", "t", "w", false, true, true, true),
            Parse<DriveItem>("""{"id":"i","name":"n","is_dir":true,"size":7,"modified_time":"m","mime_type":"t","web_view_link":"w","can_download":false,"is_google_doc":true,"safe_transfer":true,"safe_encrypted":true}"""));
    }
}
