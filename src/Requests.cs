/*
 * Defines immutable request records that System.Text.Json reads from and writes to snake_case JSON
 * fields through JsonPropertyName attributes. Each record sets every property in a single
 * constructor whose optional parameters carry defaults. The bulk records come in two steps: a
 * preview request carries free text, and a bulk request carries a list of file selections with a
 * destination, request id and target.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace DorteRen
{
    public sealed record LinkRequest
    {
        [JsonPropertyName("link")]
        public string Link { get; init; }

        [JsonPropertyName("dest_dir")]
        public string DestDir { get; init; }

        [JsonPropertyName("profile_id")]
        public string ProfileId { get; init; }

        [JsonPropertyName("safe")]
        public SafeOptions? Safe { get; init; }

        [JsonPropertyName("overwrite")]
        public bool Overwrite { get; init; }

        [JsonPropertyName("queue_count")]
        public int QueueCount { get; init; }

        /// <summary>
        /// Constructor parameters match their properties by name, ignoring case, so
        /// System.Text.Json can deserialize through this constructor. A field left out of the JSON
        /// takes the parameter's default: a body without queue_count gives 2, and one without
        /// overwrite gives false.
        /// </summary>
        public LinkRequest(string Link, string DestDir, string ProfileId, SafeOptions? Safe = null, bool Overwrite = false, int QueueCount = 2)
        {
            this.Link = Link;
            this.DestDir = DestDir;
            this.ProfileId = ProfileId;
            this.Safe = Safe;
            this.Overwrite = Overwrite;
            this.QueueCount = QueueCount;
        }
    }

    public sealed record TransferSettingsRequest
    {
        [JsonPropertyName("queue_count")]
        public int QueueCount { get; init; }

        /// <summary>
        /// The same default of 2 applies here, so an empty JSON object still yields a queue count
        /// of 2.
        /// </summary>
        public TransferSettingsRequest(int QueueCount = 2)
        {
            this.QueueCount = QueueCount;
        }
    }

    public sealed record BulkLinkPreviewRequest
    {
        [JsonPropertyName("text")]
        public string Text { get; init; }

        [JsonPropertyName("profile_id")]
        public string ProfileId { get; init; }

        [JsonPropertyName("safe")]
        public SafeOptions? Safe { get; init; }

        public BulkLinkPreviewRequest(string Text, string ProfileId, SafeOptions? Safe = null)
        {
            this.Text = Text;
            this.ProfileId = ProfileId;
            this.Safe = Safe;
        }
    }

    public sealed record BulkLinkSelection
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; init; }

        /// <summary>
        /// Optional: it is null unless the JSON or the caller supplies a resource_key.
        /// </summary>
        [JsonPropertyName("resource_key")]
        public string? ResourceKey { get; init; }

        public BulkLinkSelection(string FileId, string? ResourceKey = null)
        {
            this.FileId = FileId;
            this.ResourceKey = ResourceKey;
        }
    }

    public sealed record BulkLinkRequest
    {
        [JsonPropertyName("items")]
        public List<BulkLinkSelection> Items { get; init; }

        [JsonPropertyName("dest_dir")]
        public string DestDir { get; init; }

        [JsonPropertyName("profile_id")]
        public string ProfileId { get; init; }

        [JsonPropertyName("request_id")]
        public string RequestId { get; init; }

        [JsonPropertyName("target")]
        public string Target { get; init; }

        [JsonPropertyName("safe")]
        public SafeOptions? Safe { get; init; }

        /// <summary>
        /// Target is "local" unless the request names another target, and Safe stays null when
        /// omitted.
        /// </summary>
        public BulkLinkRequest(List<BulkLinkSelection> Items, string DestDir, string ProfileId, string RequestId, string Target = "local", SafeOptions? Safe = null)
        {
            this.Items = Items;
            this.DestDir = DestDir;
            this.ProfileId = ProfileId;
            this.RequestId = RequestId;
            this.Target = Target;
            this.Safe = Safe;
        }
    }

    /// <summary>
    /// Has no members, so any object sent as "safe" deserializes to an empty instance and its
    /// fields are dropped. The unknown properties are ignored by default.
    /// </summary>
    public sealed record SafeOptions;

    public sealed record RenameRequest
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; init; }

        [JsonPropertyName("name")]
        public string Name { get; init; }

        public RenameRequest(string FileId, string Name)
        {
            this.FileId = FileId;
            this.Name = Name;
        }
    }
}
