/*
 * Keeps a disk queue of captures under one root with pending, sent and staging folders, each
 * capture in a folder named by its capture id. Save writes the photo and JSON envelope into a
 * fresh staging folder and then moves the whole folder into pending, so pending folders hold
 * complete pairs. Pending lists them oldest first, Photo re-checks the stored hash before upload,
 * and Status rewrites status.json by temp file and replace. Acknowledge stores the receipt and
 * moves the folder into sent.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WarehouseCollector;

public sealed class Outbox
{
    private readonly string root;
    public string Root => root;

    public Outbox(string root)
    {
        // The full path keeps every later Combine absolute, and the three folders exist before any
        // other method runs.
        this.root = Path.GetFullPath(root);
        foreach (var folder in new[] { "pending", "sent", "staging" })
        {
            Directory.CreateDirectory(Path.Combine(this.root, folder));
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of 64 characters; envelopes are compared as exact strings, so the case
    /// matters.
    /// </summary>
    public static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static void DurableWrite(string file, byte[] bytes)
    {
        // CreateNew throws if the file exists, so this never overwrites, and Flush(true) pushes
        // the bytes to disk before any later move.
        using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    public void Save(CaptureEnvelope envelope, byte[] photo)
    {
        var id = envelope.Metadata.CaptureId;
        // The id must be a hyphenated 36-character GUID, which keeps it a single folder name
        // without separators, and the stated digest must match the photo.
        if (!Guid.TryParseExact(id, "D", out _) || envelope.PhotoSha256 != Digest(photo))
        {
            throw new InvalidDataException("采集记录校验失败");
        }
        var target = Path.Combine(root, "pending", id);
        // Sums every .jpg under the root, sent and staging included, plus the new photo; past
        // 2,147,483,648 bytes it throws before anything is written.
        if (new DirectoryInfo(root).EnumerateFiles("*.jpg", SearchOption.AllDirectories).Sum(file => file.Length) + photo.Length > 2_147_483_648L)
        {
            throw new IOException("本机照片达到 2GB，请先归档已上传记录；本次尚未保存");
        }
        // A random staging name keeps two saves of the same capture from sharing a folder.
        var staging = Path.Combine(root, "staging", Guid.NewGuid().ToString("D"));
        Directory.CreateDirectory(staging);
        try
        {
            DurableWrite(Path.Combine(staging, "photo.jpg"), photo);
            DurableWrite(Path.Combine(staging, "capture.json"), JsonSerializer.SerializeToUtf8Bytes(envelope, Wire.Json));
            // The move throws if pending already holds this id, so a duplicate save ends in the
            // catch and leaves the existing entry untouched.
            Directory.Move(staging, target);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }
    }

    public IReadOnlyList<QueueEntry> Pending()
    {
        var rows = new List<QueueEntry>();
        foreach (var directory in Directory.EnumerateDirectories(Path.Combine(root, "pending")))
        {
            // A missing or unreadable capture.json, or an id that differs from the folder name,
            // throws and aborts the whole listing.
            var envelope = JsonSerializer.Deserialize<CaptureEnvelope>(File.ReadAllText(Path.Combine(directory, "capture.json")), Wire.Json)
                ?? throw new InvalidDataException("待上传记录无法读取：" + Path.GetFileName(directory));
            if (envelope.Metadata.CaptureId != Path.GetFileName(directory)) throw new InvalidDataException("待上传编号不匹配");
            var statusFile = Path.Combine(directory, "status.json");
            var status = File.Exists(statusFile) ? JsonSerializer.Deserialize<QueueStatus>(File.ReadAllText(statusFile), Wire.Json) : null;
            // Without status.json an entry is unblocked, with zero attempts and the earliest
            // possible next-attempt time.
            rows.Add(new QueueEntry(directory, envelope, status ?? new QueueStatus("等待上传", false, 0, DateTimeOffset.MinValue)));
        }
        return rows.OrderBy(row => row.Envelope.Metadata.CapturedAt).ToList();
    }

    public byte[] Photo(QueueEntry entry)
    {
        var bytes = File.ReadAllBytes(Path.Combine(entry.Directory, "photo.jpg"));
        if (Digest(bytes) != entry.Envelope.PhotoSha256)
        {
            throw new InvalidDataException("本机照片校验失败，已停止上传并保留文件");
        }
        return bytes;
    }

    public void Status(QueueEntry entry, QueueStatus status)
    {
        var file = Path.Combine(entry.Directory, "status.json");
        // A unique temp name plus replacing move means readers see either the old or the new
        // status file whole.
        var next = file + "." + Guid.NewGuid() + ".tmp";
        DurableWrite(next, JsonSerializer.SerializeToUtf8Bytes(status, Wire.Json));
        File.Move(next, file, true);
    }

    public void Acknowledge(QueueEntry entry, UploadReceipt receipt)
    {
        // The receipt must name this capture and carry an attachment id, otherwise the entry stays
        // pending.
        if (receipt.CaptureId != entry.Envelope.Metadata.CaptureId || string.IsNullOrEmpty(receipt.AttachmentId))
        {
            throw new InvalidDataException("ERP 回执不匹配，保留待上传记录");
        }
        var receiptFile = Path.Combine(entry.Directory, "receipt.json");
        // A receipt from an earlier call that failed at the move is kept, so a retry doesn't trip
        // CreateNew.
        if (!File.Exists(receiptFile))
        {
            DurableWrite(receiptFile, JsonSerializer.SerializeToUtf8Bytes(receipt, Wire.Json));
        }
        // If sent already holds this id the move throws and the folder stays in pending.
        Directory.Move(entry.Directory, Path.Combine(root, "sent", receipt.CaptureId));
    }

    public int SentCount => Directory.EnumerateDirectories(Path.Combine(root, "sent")).Count();
}

public sealed record CaptureEnvelope(string ServerOrigin, string ProjectName, string BatchLabel, string PhotoSha256, CaptureMetadata Metadata);

public sealed record QueueStatus(string Message, bool Blocked, int Attempts, DateTimeOffset NextAttemptAt);

public sealed record QueueEntry(string Directory, CaptureEnvelope Envelope, QueueStatus Status);

/// <summary>
/// Current is true when the batch's gross weight now comes from this capture.
/// </summary>
public sealed record UploadReceipt(string CaptureId, string? AttachmentId, bool Current, int Revision);
