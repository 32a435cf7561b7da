/*
 * Tests ErpClient against canned replies from a Handler, together with its hand-off to Outbox. In
 * the main test a capture is stamped, saved, read back as pending, uploaded with its capture id as
 * the Idempotency-Key, and acknowledged into the sent folder. Other tests check login refusals,
 * how error replies are turned into ApiException, and the client's checks on uploads and receipts.
 */
using System.Net;

namespace WarehouseCollector.Tests;

public class ErpClientTests
{
    /// <summary>
    /// The login reply. With mustChangePassword false, Login succeeds and the user id u1 becomes
    /// the operator that uploads are checked against.
    /// </summary>
    const string User = """{"user":{"id":"u1","username":"op","displayName":"操作员","mustChangePassword":false}}""";

    /// <summary>
    /// A weighing reply at revision 4 whose grossWeightSource names current. The receipt counts as
    /// current only when current equals the capture id.
    /// </summary>
    static string Receipt(string captureId, string current) => "{\"row\":{\"revision\":4,\"weighings\":[{\"captureId\":\"" + captureId + "\",\"attachmentId\":\"att-9\"}],\"grossWeightSource\":{\"captureIds\":[\"" + current + "\"]}}}";

    [Fact]
    public async Task WeighingIsStampedKeptInTheOutboxUploadedAndArchived()
    {
        // A fresh folder for each run, so that Pending sees only this test's entry.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var outbox = new Outbox(dir);
        string? key = null, form = null;
        var handler = new Handler((request, body) =>
        {
            // The login request gets the User reply. Any other request here is the upload, whose
            // key and form body are kept for the asserts.
            if (request.RequestUri!.AbsolutePath.EndsWith("/session")) return Handler.Json(HttpStatusCode.OK, User);
            key = request.Headers.GetValues("Idempotency-Key").Single(); form = body;
            return Handler.Json(HttpStatusCode.OK, Receipt(key, key));
        });
        using var client = new ErpClient("https://erp.test/", handler);
        await client.Login("op", "pw");
        var envelope = new CaptureEnvelope(client.Origin, "商家甲", "JC-001", "", Samples.Metadata());
        var photo = Photo.Stamp(Samples.Jpeg(), envelope);
        // The digest is taken of the stamped bytes, since those are what is saved and uploaded.
        envelope = envelope with { PhotoSha256 = Outbox.Digest(photo) };
        outbox.Save(envelope, photo);

        var entry = outbox.Pending().Single();
        var receipt = await client.Upload(entry, outbox.Photo(entry));
        // The status is written before Acknowledge. The final assert expects status.json under
        // sent/<captureId>, so acknowledging keeps it.
        outbox.Status(entry, new QueueStatus("已保存", false, 0, DateTimeOffset.MaxValue));
        outbox.Acknowledge(entry, receipt);

        Assert.Equal(envelope.Metadata.CaptureId, key);
        Assert.Contains("\"grossKg\":1234.5", form);
        Assert.Equal(new UploadReceipt(key!, "att-9", true, 4), receipt);
        Assert.Empty(outbox.Pending());
        Assert.Equal(1, outbox.SentCount);
        Assert.True(File.Exists(Path.Combine(dir, "sent", key!, "status.json")));
    }

    [Fact]
    public async Task LoginSendsTheCsrfHeaderAndRefusesAUserWhoMustChangePassword()
    {
        var handler = new Handler((_, _) => Handler.Json(HttpStatusCode.OK, User.Replace("\"mustChangePassword\":false", "\"mustChangePassword\":true")));
        using var client = new ErpClient("https://erp.test", handler);
        var error = await Assert.ThrowsAsync<ApiException>(() => client.Login("op", "pw"));
        Assert.Equal(428, error.Status);
        Assert.Null(client.User);
        // The CSRF header must be present even on the first request, the login.
        Assert.Equal("1", handler.Requests[0].Headers.GetValues("X-Warehouse-CSRF").Single());
    }

    [Fact]
    public async Task ErrorReplyBecomesApiExceptionWithTheErpMessageOrTheStatus()
    {
        // Login gets a JSON 401 and projects gets a 502 with an HTML body. The first must carry
        // the ERP's message, status and code; the second falls back to "ERP 返回 502".
        using var client = new ErpClient("https://erp.test", new Handler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/projects")
            ? new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>") }
            : Handler.Json(HttpStatusCode.Unauthorized, """{"message":"账号或密码错误","code":"BAD_LOGIN"}""")));
        var error = await Assert.ThrowsAsync<ApiException>(() => client.Login("op", "wrong"));
        Assert.Equal(("账号或密码错误", 401, "BAD_LOGIN"), (error.Message, error.Status, error.Code));
        Assert.Equal("ERP 返回 502", (await Assert.ThrowsAsync<ApiException>(() => client.Projects())).Message);
    }

    [Fact]
    public async Task UploadRefusesAnotherOperatorsEntryAndAReceiptThatIsNotCurrent()
    {
        var handler = new Handler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/session") ? Handler.Json(HttpStatusCode.OK, User)
            : Handler.Json(HttpStatusCode.OK, Receipt(request.Headers.GetValues("Idempotency-Key").Single(), "other")));
        using var client = new ErpClient("https://erp.test", handler);
        await client.Login("op", "pw");
        var photo = Samples.Jpeg();
        // Samples.Metadata is given the operator id. The logged-in user is u1, so the entry made
        // with u2 is refused.
        QueueEntry Entry(string op) => new("x", new CaptureEnvelope(client.Origin, "商家甲", "JC-001", Outbox.Digest(photo), Samples.Metadata(op)), new QueueStatus("", false, 0, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Upload(Entry("u2"), photo));
        // One extra byte makes the photo differ from the envelope's digest.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Upload(Entry("u1"), [.. photo, 0]));
        Assert.False((await client.Upload(Entry("u1"), photo)).Current);
        // Only the login and the last upload reach the handler, so both refusals happen before any
        // request is sent.
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task CameraTestReceiptMustMatchThePhoto()
    {
        var photo = Samples.Jpeg();
        var bytes = photo.Length;
        // The reply is built each time the handler runs and reads the captured bytes variable.
        // After bytes++, the second reply states a size one byte larger than the photo, and the
        // upload must be refused.
        using var client = new ErpClient("https://erp.test", new Handler((_, _) => Handler.Json(HttpStatusCode.OK,
            "{\"job\":{\"id\":\"ct-1\",\"stationId\":\"st-1\",\"status\":\"completed\",\"expiresAt\":\"2030-01-01T00:00:00Z\",\"sha256\":\"" + Outbox.Digest(photo) + "\",\"bytes\":" + bytes + "}}")));
        Assert.Equal("completed", (await client.UploadCameraTest("p1", "ct-1", "st-1", DateTimeOffset.UtcNow, photo)).Status);
        bytes++;
        await Assert.ThrowsAsync<InvalidDataException>(() => client.UploadCameraTest("p1", "ct-1", "st-1", DateTimeOffset.UtcNow, photo));
    }
}
