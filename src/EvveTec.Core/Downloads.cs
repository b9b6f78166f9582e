using System.Text.Json.Serialization;

namespace EvveTec.Core;

/// <summary>One offline download record.</summary>
public sealed class DownloadEntry {
    public string Key { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DownloadKind Kind { get; set; }
    public string Url { get; set; } = "";
    public string? Logo { get; set; }
    public string? ParentId { get; set; }
    public string? ContainerExtension { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public DownloadStatus Status { get; set; }
    public long BytesWritten { get; set; }
    public long TotalBytes { get; set; } = -1;
    public long EstimatedBytes { get; set; }
    public string? FilePath { get; set; }
    public string? Error { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    [JsonIgnore]
    public double Progress {
        get {
            if (Status == DownloadStatus.Completed) return 1;
            if (TotalBytes > 0) return Math.Min(1.0, (double)BytesWritten / TotalBytes);
            if (EstimatedBytes > 0) return Math.Min(0.99, (double)BytesWritten / EstimatedBytes);
            return 0;
        }
    }
}
