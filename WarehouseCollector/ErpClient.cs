/*
 * Wraps an HttpClient for the ERP warehouse API. Each public method builds a request under
 * api/warehouse/v1, passes it to Send, and reads one named property (row, rows, job or hasJobs)
 * from the parsed JSON reply. Send caps the body at 4 MiB, turns non-success replies into
 * ApiException with the server's message and code, and returns a cloned root element. Login sets
 * User, and Upload checks User and Origin before sending a queued capture. Upload and
 * UploadCameraTest reuse stable ids as Idempotency-Key values, while the other keyed calls send a
 * fresh GUID each time.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WarehouseCollector;

public sealed class ErpClient : IDisposable
{
    /// <summary>
    /// User is null until Login succeeds and is cleared again at the start of every Login attempt.
    /// </summary>
    readonly HttpClient client; public string Origin { get; } public Operator? User { get; private set; }
    public ErpClient(string origin, HttpMessageHandler? handler = null, bool allowTestLoopback = false)
    {
        // Origin keeps only scheme, host and port. Upload compares it with the origin stored in
        // each queued envelope. Relative request paths resolve against the full uri.
        var uri = AddressPolicy.Erp(origin, allowTestLoopback); Origin = uri.GetLeftPart(UriPartial.Authority);
        // An injected handler replaces both the cookie container and the no-redirect setting. With
        // redirects off, a 3xx reply is not a success status, so Send raises ApiException for it.
        client = new HttpClient(handler ?? new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.Add("X-Warehouse-CSRF", "1"); client.DefaultRequestHeaders.UserAgent.ParseAdd("WarehouseCollector/1.4.0");
    }
    /// <summary>
    /// Escapes the id so characters like &amp; or = cannot split the query string.
    /// </summary>
    static string Project(string id) => "project=" + Uri.EscapeDataString(id);
    async Task<JsonElement> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // Send owns the request and disposes it, along with its content, once the call finishes.
        using var owned = request;
        // ResponseHeadersRead leaves the body unread, so the size cap below applies while
        // streaming instead of after full buffering.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        using var stream = await response.Content.ReadAsStreamAsync(ct); using var ms = new MemoryStream(); var buffer = new byte[8192];
        // The limit is 4,194,304 bytes, checked before each write. A body of exactly that size
        // passes, and one more byte throws.
        for (int read; (read = await stream.ReadAsync(buffer, ct)) > 0;) { if (ms.Length + read > 4L * 1024 * 1024) throw new InvalidDataException("ERP 响应超出上限"); ms.Write(buffer, 0, read); }
        // A parse failure is swallowed. A non-JSON error page still yields ApiException with its
        // status, and a non-JSON success reply fails on the null check below.
        JsonDocument? doc = null; try { doc = JsonDocument.Parse(ms.ToArray()); } catch (JsonException) { }
        using var document = doc;
        // Without a JSON message the text carries the numeric status, for example 502. A missing
        // code becomes an empty string.
        if (!response.IsSuccessStatusCode) { var message = doc?.RootElement.TryGetProperty("message", out var m) == true ? m.GetString() : $"ERP 返回 {(int)response.StatusCode}"; var code = doc?.RootElement.TryGetProperty("code", out var c) == true ? c.GetString() : "" ; throw new ApiException(message ?? "请求失败", (int)response.StatusCode, code ?? ""); }
        // Clone lets the returned element outlive disposal of the document.
        if (doc == null) throw new InvalidDataException("ERP 返回了无法识别的回执"); return doc.RootElement.Clone();
    }
    /// <summary>
    /// A password-change flag yields ApiException with status 428 and code
    /// PASSWORD_CHANGE_REQUIRED, and User stays null.
    /// </summary>
    public async Task<Operator> Login(string username, string password, CancellationToken ct = default)
    { User = null; var root = await Send(new HttpRequestMessage(HttpMethod.Post, "api/warehouse/v1/session") { Content = JsonContent.Create(new { username, password }) }, ct); var user = root.GetProperty("user").Deserialize<Operator>(Wire.Json) ?? throw new InvalidDataException("账号信息无效"); if (user.MustChangePassword) throw new ApiException("请先在新版 ERP 网页完成首次修改密码，再登录采集程序", 428, "PASSWORD_CHANGE_REQUIRED"); User = user; return user; }
    public async Task<Merchant[]> Projects(CancellationToken ct = default) => (await Send(new HttpRequestMessage(HttpMethod.Get, "api/warehouse/v1/projects"), ct)).GetProperty("rows").Deserialize<Merchant[]>(Wire.Json) ?? [];
    /// <summary>
    /// Lists only draft batches and returns the rows together with the server's total page count.
    /// </summary>
    public async Task<(Batch[] Rows, int Pages)> Batches(string project, string query, int page, CancellationToken ct = default)
    { var root = await Send(new HttpRequestMessage(HttpMethod.Get, $"api/warehouse/v1/operations/batches?{Project(project)}&status=draft&page={page}&q={Uri.EscapeDataString(query)}"), ct); return (root.GetProperty("rows").Deserialize<Batch[]>(Wire.Json) ?? [], root.GetProperty("pages").GetInt32()); }
    /// <summary>
    /// Looks up the weighing target by a scanned or typed code. A null row throws.
    /// </summary>
    public async Task<Batch> Resolve(string project, string code, CancellationToken ct = default)
        => (await Send(new HttpRequestMessage(HttpMethod.Get, "api/warehouse/v1/operations/weighing-target?" + Project(project) + "&q=" + Uri.EscapeDataString(code)), ct)).GetProperty("row").Deserialize<Batch>(Wire.Json) ?? throw new InvalidDataException("进仓单无效");
    public async Task<UploadReceipt> Upload(QueueEntry entry, byte[] jpeg, CancellationToken ct = default)
    {
        // Refuses entries captured under a different ERP origin or operator than the current
        // login.
        var envelope = entry.Envelope; var m = envelope.Metadata; if (envelope.ServerOrigin != Origin || m.OperatorId != User?.Id) throw new InvalidOperationException("待上传记录所属 ERP 或员工与当前登录不一致");
        // Recomputes the photo hash so bytes changed since capture are not uploaded.
        if (Outbox.Digest(jpeg) != envelope.PhotoSha256) throw new InvalidDataException("上传照片校验失败");
        using var form = new MultipartFormDataContent { { new StringContent(JsonSerializer.Serialize(m, Wire.Json), Encoding.UTF8), "metadata" } };
        var image = new ByteArrayContent(jpeg); image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg"); form.Add(image, "file", "weighing.jpg");
        // The capture id is the idempotency key, so a retried upload of the same entry repeats the
        // same key.
        var request = new HttpRequestMessage(HttpMethod.Post, "api/warehouse/v1/operations/batches/" + Uri.EscapeDataString(m.BatchId) + "/weighings?" + Project(m.ProjectId)) { Content = form }; request.Headers.Add("Idempotency-Key", m.CaptureId);
        // Single throws if the returned row lists zero weighings, or more than one, with this
        // capture id.
        var root = await Send(request, ct); var row = root.GetProperty("row"); var w = row.GetProperty("weighings").EnumerateArray().Single(x => x.GetProperty("captureId").GetString() == m.CaptureId);
        // Current is true only when grossWeightSource is an object whose captureIds include this
        // capture. A missing or null source gives false.
        var current = row.TryGetProperty("grossWeightSource", out var src) && src.ValueKind == JsonValueKind.Object && src.TryGetProperty("captureIds", out var ids) && ids.EnumerateArray().Any(id => id.GetString() == m.CaptureId);
        return new(m.CaptureId, w.GetProperty("attachmentId").GetString(), current, row.GetProperty("revision").GetInt32());
    }
    /// <summary>
    /// Each beat is limited to 5 seconds by a deadline linked to the caller's token. photoReady and
    /// scaleReady are always sent as true.
    /// </summary>
    public async Task<bool> Heartbeat(string project, string stationId, string name, string state, CancellationToken ct = default, ScaleTelemetry? sample = null, bool cameraReady = false)
    { using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(5));
        var request = new HttpRequestMessage(HttpMethod.Post, "api/warehouse/v1/operations/collector/heartbeat?" + Project(project)) { Content = JsonContent.Create(new { stationId, name, state, photoReady = true, scaleReady = true, cameraReady, scale = sample }) }; request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D")); return (await Send(request, deadline.Token)).GetProperty("hasJobs").GetBoolean(); }
    /// <summary>
    /// Same as Heartbeat but asks the server to hand over a camera test. An absent or non-object
    /// cameraJob becomes null.
    /// </summary>
    public async Task<(bool HasJobs, CameraTestJob? CameraJob)> HeartbeatAndTakeCamera(string project, string stationId, string name, string state, CancellationToken ct = default, ScaleTelemetry? sample = null, bool cameraReady = false)
    { using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(5));
        var request = new HttpRequestMessage(HttpMethod.Post, "api/warehouse/v1/operations/collector/heartbeat?" + Project(project)) { Content = JsonContent.Create(new { stationId, name, state, photoReady = true, scaleReady = true, cameraReady, scale = sample, claimCameraTest = true }) }; request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D"));
        var root = await Send(request, deadline.Token); CameraTestJob? job = root.TryGetProperty("cameraJob", out var raw) && raw.ValueKind == JsonValueKind.Object ? raw.Deserialize<CameraTestJob>(Wire.Json) : null; return (root.GetProperty("hasJobs").GetBoolean(), job); }
    /// <summary>
    /// Polls pending collection jobs for the station under the same 5-second deadline.
    /// </summary>
    public async Task<CollectorJob[]> Jobs(string project, string stationId, CancellationToken ct = default)
    { using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(5));
        return (await Send(new HttpRequestMessage(HttpMethod.Get, "api/warehouse/v1/operations/collector/jobs?" + Project(project) + "&stationId=" + Uri.EscapeDataString(stationId)), deadline.Token)).GetProperty("rows").Deserialize<CollectorJob[]>(Wire.Json) ?? []; }
    /// <summary>
    /// Polls camera test jobs for the station under the same 5-second deadline.
    /// </summary>
    public async Task<CameraTestJob[]> CameraTests(string project, string stationId, CancellationToken ct = default)
    { using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(5));
        return (await Send(new HttpRequestMessage(HttpMethod.Get, "api/warehouse/v1/operations/collector/camera-tests?" + Project(project) + "&stationId=" + Uri.EscapeDataString(stationId)), deadline.Token)).GetProperty("rows").Deserialize<CameraTestJob[]>(Wire.Json) ?? []; }
    /// <summary>
    /// Only the caller's token bounds this call. The reply's job property is the updated test job.
    /// </summary>
    public async Task<CameraTestJob> CameraTestAction(string project, string id, string stationId, string action, string? message = null, CancellationToken ct = default)
    { var request = new HttpRequestMessage(HttpMethod.Post, $"api/warehouse/v1/operations/collector/camera-tests/{Uri.EscapeDataString(id)}/{action}?{Project(project)}") { Content = JsonContent.Create(new { stationId, message }) }; request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D"));
        return (await Send(request, ct)).GetProperty("job").Deserialize<CameraTestJob>(Wire.Json) ?? throw new InvalidDataException("摄像头测试任务无效"); }
    /// <summary>
    /// The metadata part carries project, station and capture time next to the JPEG.
    /// </summary>
    public async Task<CameraTestJob> UploadCameraTest(string project, string id, string stationId, DateTimeOffset capturedAt, byte[] jpeg, CancellationToken ct = default)
    { using var form = new MultipartFormDataContent(); form.Add(new StringContent(JsonSerializer.Serialize(new { projectId = project, stationId, capturedAt }, Wire.Json), Encoding.UTF8), "metadata"); var file = new ByteArrayContent(jpeg); file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg"); form.Add(file, "file", "camera-test.jpg");
        // The test id is the idempotency key, so repeating the upload for one test reuses it.
        var request = new HttpRequestMessage(HttpMethod.Post, "api/warehouse/v1/operations/collector/camera-tests/" + Uri.EscapeDataString(id) + "/photo?" + Project(project)) { Content = form }; request.Headers.Add("Idempotency-Key", id);
        // The receipt must name this test as completed with the same hash and byte length as the
        // sent photo, otherwise it throws.
        var job = (await Send(request, ct)).GetProperty("job").Deserialize<CameraTestJob>(Wire.Json) ?? throw new InvalidDataException("摄像头上传回执无效"); if (job.Id != id || job.Status != "completed" || job.Sha256 != Outbox.Digest(jpeg) || job.Bytes != jpeg.Length) throw new InvalidDataException("摄像头上传回执与照片不匹配"); return job; }
    public async Task<Batch> JobAction(string project, string batchId, string jobId, string action, string stationId, string message = "", CancellationToken ct = default)
    {
        // Only claim, fail and cancel are accepted before any request is built.
        if (action is not ("claim" or "fail" or "cancel")) throw new ArgumentException("任务操作无效");
        var request = new HttpRequestMessage(HttpMethod.Post, $"api/warehouse/v1/operations/batches/{Uri.EscapeDataString(batchId)}/collection-jobs/{Uri.EscapeDataString(jobId)}/{action}?{Project(project)}") { Content = JsonContent.Create(new { stationId, message }) }; request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D"));
        return (await Send(request, ct)).GetProperty("row").Deserialize<Batch>(Wire.Json) ?? throw new InvalidDataException("任务回执无效");
    }
    /// <summary>
    /// Disposing the client also disposes its handler, including an injected one.
    /// </summary>
    public void Dispose() => client.Dispose();
}

/// <summary>
/// An error reply of the ERP: its message, HTTP status and error code.
/// </summary>
public sealed class ApiException(string message, int status, string code) : Exception(message)
{
    /// <summary>
    /// HTTP status code of the failed reply, or 428 for the password-change case raised by Login.
    /// </summary>
    public int Status { get; } = status;
    /// <summary>
    /// Error code from the reply body, or an empty string when it had none.
    /// </summary>
    public string Code { get; } = code;
}
