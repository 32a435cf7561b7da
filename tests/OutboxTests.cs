/*
 * Exercises Outbox against a fresh directory under the temp path, created per test instance, so
 * tests never see each other's entries. Each envelope's digest comes from Outbox.Digest over the
 * same photo bytes. The tests check the ordering of Pending, the status round-trip, and the
 * InvalidDataException raised for a changed photo, a wrong digest, an id that is not a GUID and a
 * receipt for another capture.
 */
namespace WarehouseCollector.Tests;

public class OutboxTests
{
    readonly Outbox outbox = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

    static CaptureEnvelope Envelope(byte[] photo, CaptureMetadata metadata) => new("https://erp.test", "商家甲", "JC-001", Outbox.Digest(photo), metadata);

    [Fact]
    public void ListsInCaptureOrderWithStatusAndRefusesAChangedPhoto()
    {
        var photo = Samples.Jpeg();
        var later = Samples.Metadata();
        outbox.Save(Envelope(photo, later), photo);
        // This entry is stamped one minute earlier, so capture order puts it at index 0 and the
        // first save at index 1.
        outbox.Save(Envelope(photo, Samples.Metadata() with { CapturedAt = later.CapturedAt.AddMinutes(-1) }), photo);
        var rows = outbox.Pending();
        Assert.Equal(later.CaptureId, rows[1].Envelope.Metadata.CaptureId);
        Assert.Equal("等待上传", rows[1].Status.Message);

        outbox.Status(rows[1], new QueueStatus("已锁定", true, 2, DateTimeOffset.MaxValue));
        // This status overwrites the locked one, and the next assertion expects only the latest
        // status, read back whole.
        outbox.Status(rows[1], new QueueStatus("等待重试", false, 2, DateTimeOffset.MinValue));
        Assert.Equal(new QueueStatus("等待重试", false, 2, DateTimeOffset.MinValue), outbox.Pending()[1].Status);

        // One extra byte changes the stored photo's digest so that it no longer matches the
        // envelope.
        File.WriteAllBytes(Path.Combine(rows[0].Directory, "photo.jpg"), [.. photo, 0]);
        Assert.Throws<InvalidDataException>(() => outbox.Photo(rows[0]));
    }

    [Fact]
    public void SaveRefusesAWrongDigestOrAnIdThatIsNoGuid()
    {
        var photo = Samples.Jpeg();
        Assert.Throws<InvalidDataException>(() => outbox.Save(Envelope(photo, Samples.Metadata()) with { PhotoSha256 = Outbox.Digest([1]) }, photo));
        Assert.Throws<InvalidDataException>(() => outbox.Save(Envelope(photo, Samples.Metadata() with { CaptureId = "../x" }), photo));
        Assert.Empty(outbox.Pending());
    }

    [Fact]
    public void AcknowledgeRefusesAReceiptForAnotherCapture()
    {
        var photo = Samples.Jpeg();
        outbox.Save(Envelope(photo, Samples.Metadata()), photo);
        var entry = outbox.Pending().Single();
        Assert.Throws<InvalidDataException>(() => outbox.Acknowledge(entry, new UploadReceipt(Guid.NewGuid().ToString("D"), "a1", true, 1)));
        // The capture id matches here, so the refusal comes from the empty second value alone.
        Assert.Throws<InvalidDataException>(() => outbox.Acknowledge(entry, new UploadReceipt(entry.Envelope.Metadata.CaptureId, "", true, 1)));
        // Neither refused acknowledgement removes the entry or counts it as sent.
        Assert.Single(outbox.Pending());
        Assert.Equal(0, outbox.SentCount);
    }
}
