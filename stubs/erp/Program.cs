// Stands in for the ERP, which can't be had here: the API that ErpClient calls, over HTTPS, with its
// state in memory from seed.json, and the few plain JSON calls of an ERP web user.
// Start: stubs/erp/start.sh [port], which makes the certificate and runs it with <port> <certificate.pem> <key.pem>.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5443;
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]))));
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
var users = seed["users"]!.AsArray();
var merchants = seed["merchants"]!.AsArray();
var batches = seed["batches"]!.AsArray().Select(b => b!.AsObject()).ToList();
foreach (var b in batches) { b["revision"] = 1; b["pieces"] = b["items"]!.AsArray().Count; b["grossKg"] = null; b["weighings"] = new JsonArray(); }
var sessions = new Dictionary<string, JsonNode>();
var stations = new Dictionary<string, JsonObject>();
var jobs = new List<JsonObject>();
var cameraTests = new List<JsonObject>();
var photos = new Dictionary<string, byte[]>();
var replies = new Dictionary<string, JsonObject>();
var gate = new object();
const int PageSize = 10;

IResult Error(int status, string message, string code) => Results.Json(new { message, code }, json, statusCode: status);
DateTimeOffset Now() => DateTimeOffset.UtcNow;
bool Live(JsonObject job) => job["status"]!.GetValue<string>() is "pending" or "claimed" && job["expiresAt"]!.GetValue<DateTimeOffset>() > Now();
JsonObject? Batch(string id) => batches.FirstOrDefault(b => (string?)b["id"] == id);
JsonObject Copy(JsonObject node) => JsonNode.Parse(node.ToJsonString())!.AsObject();
JsonNode? User(HttpContext http) => http.Request.Cookies.TryGetValue("erp_session", out var token) && sessions.TryGetValue(token, out var user) ? user : null;
bool Matches(JsonObject b, string q) => q.Length == 0 || (string?)b["code"] == q || (string?)b["entryNo"] == q || b["items"]!.AsArray().Any(i => (string?)i!["boxNo"] == q);
bool Searches(JsonObject b, string q) => q.Length == 0 || new[] { (string?)b["code"], (string?)b["entryNo"] }.Concat(b["items"]!.AsArray().SelectMany(i => new[] { (string?)i!["boxNo"], (string?)i!["name"] })).Any(s => s?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

// Every API call but the login needs the session cookie and the CSRF header.
app.Use(async (http, next) =>
{
    var path = http.Request.Path.Value ?? "";
    if (path.StartsWith("/api/warehouse/v1/") && path != "/api/warehouse/v1/session" && (User(http) is null || http.Request.Headers["X-Warehouse-CSRF"] != "1"))
    {
        await Error(401, "登录已失效，请重新登录", "UNAUTHENTICATED").ExecuteAsync(http);
        return;
    }
    await next(http);
});

var api = app.MapGroup("/api/warehouse/v1");
api.MapPost("/session", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    var user = users.FirstOrDefault(u => (string?)u!["username"] == (string?)body?["username"] && (string?)u!["password"] == (string?)body?["password"]);
    if (user is null) return Error(401, "账号或密码错误", "BAD_CREDENTIALS");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lock (gate) sessions[token] = user;
    http.Response.Cookies.Append("erp_session", token, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict });
    return Results.Json(new { user = new { id = (string?)user["id"], username = (string?)user["username"], displayName = (string?)user["displayName"], mustChangePassword = (bool)user["mustChangePassword"]! } }, json);
});
api.MapGet("/projects", () => Results.Json(new { rows = merchants }, json));
api.MapGet("/operations/batches", (string project, string? status, int? page, string? q) =>
{
    lock (gate)
    {
        var rows = batches.Where(b => (string?)b["merchantId"] == project && (status is null || (string?)b["status"] == status) && Searches(b, q?.Trim() ?? "")).ToList();
        var pages = (rows.Count + PageSize - 1) / PageSize;
        return Results.Json(new { rows = rows.Skip((Math.Max(1, page ?? 1) - 1) * PageSize).Take(PageSize).Select(Copy), pages }, json);
    }
});
api.MapGet("/operations/weighing-target", (string project, string? q) =>
{
    lock (gate)
    {
        var row = batches.FirstOrDefault(b => (string?)b["merchantId"] == project && q?.Trim().Length > 0 && Matches(b, q.Trim()));
        return row is null ? Error(404, "当前商家没有此进仓单、进仓编号或箱号", "NOT_FOUND") : Results.Json(new { row = Copy(row) }, json);
    }
});
api.MapPost("/operations/batches/{id}/weighings", async (HttpContext http, string id, string project) =>
{
    var form = await http.Request.ReadFormAsync();
    var file = form.Files["file"];
    var key = http.Request.Headers["Idempotency-Key"].ToString();
    if (file is null || form["metadata"].Count != 1) return Error(400, "缺少称重数据或照片", "BAD_REQUEST");
    var m = JsonNode.Parse(form["metadata"].ToString())!.AsObject();
    using var photo = new MemoryStream(); await file.CopyToAsync(photo);
    var bytes = photo.ToArray();
    lock (gate)
    {
        if (replies.TryGetValue("weighing:" + key, out var first)) return Results.Json(first, json);
        var batch = Batch(id);
        if (batch is null || (string?)batch["merchantId"] != project || (string?)m["batchId"] != id) return Error(404, "进仓单不存在", "NOT_FOUND");
        if ((string?)m["captureId"] != key || (string?)m["operatorId"] != (string?)User(http)!["id"]) return Error(400, "称重数据与请求不一致", "BAD_REQUEST");
        if ((string?)batch["status"] != "draft") return Error(409, "此进仓单已结束入库，不能再上传称重", "BATCH_CLOSED");
        if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8) return Error(400, "照片不是 JPEG", "BAD_PHOTO");
        var scope = (string?)m["scope"]; var boxNo = (string?)m["boxNo"] ?? "";
        if (scope == "box" && !batch["items"]!.AsArray().Any(i => (string?)i!["boxNo"] == boxNo) || scope is not ("box" or "batch")) return Error(400, "箱号不属于此进仓单", "BAD_BOX");
        var attachmentId = "att-" + Guid.NewGuid().ToString("N")[..12];
        photos[attachmentId] = bytes;
        var weighings = batch["weighings"]!.AsArray();
        weighings.Add(new JsonObject
        {
            ["captureId"] = key, ["attachmentId"] = attachmentId, ["scope"] = scope, ["boxNo"] = boxNo, ["grossKg"] = (decimal)m["grossKg"]!,
            ["stationName"] = (string?)m["stationName"], ["operatorId"] = (string?)m["operatorId"], ["capturedAt"] = (string?)m["capturedAt"],
            ["remoteJobId"] = (string?)m["remoteJobId"] ?? "", ["photo"] = "/warehouse-projects/photos/" + attachmentId, ["uploadedAt"] = Now(),
        });
        // The order's gross weight comes from its latest whole-order weighing, or from the latest
        // weighing of each box when a box was weighed last.
        var all = weighings.Select(w => w!.AsObject()).ToList();
        var source = (string?)all[^1]["scope"] == "batch" ? [all[^1]] : all.Where(w => (string?)w["scope"] == "box").GroupBy(w => (string?)w["boxNo"]).Select(g => g.Last()).ToList();
        batch["grossWeightSource"] = new JsonObject { ["scope"] = (string?)all[^1]["scope"], ["captureIds"] = new JsonArray(source.Select(w => (JsonNode?)(string?)w["captureId"]).ToArray()) };
        batch["grossKg"] = source.Sum(w => (decimal)w["grossKg"]!);
        batch["revision"] = (int)batch["revision"]! + 1;
        var job = jobs.FirstOrDefault(j => (string?)j["id"] == (string?)m["remoteJobId"] && (string?)j["batchId"] == id);
        if (job is not null && (string?)job["status"] is "pending" or "claimed") { job["status"] = "completed"; job["captureId"] = key; job["completedAt"] = Now(); }
        var reply = new JsonObject { ["row"] = Copy(batch) };
        replies["weighing:" + key] = reply;
        return Results.Json(reply, json);
    }
});
api.MapPost("/operations/collector/heartbeat", async (HttpContext http, string project) =>
{
    var beat = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
    var stationId = (string?)beat["stationId"] ?? "";
    lock (gate)
    {
        var user = User(http)!;
        stations[stationId] = new JsonObject
        {
            ["stationId"] = stationId, ["name"] = (string?)beat["name"], ["state"] = (string?)beat["state"], ["cameraReady"] = (bool?)beat["cameraReady"] ?? false,
            ["scale"] = beat["scale"]?.DeepClone(), ["operatorId"] = (string?)user["id"], ["operator"] = (string?)user["displayName"],
            ["merchantId"] = project, ["merchant"] = (string?)merchants.FirstOrDefault(x => (string?)x!["id"] == project)?["name"], ["seenAt"] = Now(),
        };
        JsonObject? claimed = null;
        if ((bool?)beat["claimCameraTest"] == true)
        {
            claimed = cameraTests.Where(t => (string?)t["stationId"] == stationId && (string?)t["status"] == "pending" && Live(t)).OrderBy(t => (DateTimeOffset)t["createdAt"]!).FirstOrDefault();
            if (claimed is not null) claimed["status"] = "claimed";
        }
        var hasJobs = jobs.Concat(cameraTests).Any(j => (string?)j["stationId"] == stationId && Live(j));
        return Results.Json(new { hasJobs, cameraJob = claimed is null ? null : Copy(claimed) }, json);
    }
});
api.MapGet("/operations/collector/jobs", (string project, string stationId) =>
{
    lock (gate) return Results.Json(new { rows = jobs.Where(j => (string?)j["stationId"] == stationId && (string?)j["merchantId"] == project && Live(j)).Select(Copy) }, json);
});
api.MapGet("/operations/collector/camera-tests", (string project, string stationId) =>
{
    lock (gate) return Results.Json(new { rows = cameraTests.Where(t => (string?)t["stationId"] == stationId && Live(t)).Select(Copy) }, json);
});
api.MapPost("/operations/collector/camera-tests/{id}/{action:regex(^(claim|fail)$)}", async (HttpContext http, string id, string action) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    lock (gate)
    {
        var test = cameraTests.FirstOrDefault(t => (string?)t["id"] == id);
        if (test is null || (string?)test["stationId"] != (string?)body?["stationId"]) return Error(404, "摄像头测试任务不存在", "NOT_FOUND");
        if (action == "claim" ? !((string?)test["status"] == "pending" && Live(test)) : !Live(test)) return Error(409, "摄像头测试任务已结束或已过期", "JOB_STATE");
        test["status"] = action == "claim" ? "claimed" : "failed";
        if (action == "fail") test["message"] = (string?)body?["message"] ?? "";
        return Results.Json(new { job = Copy(test) }, json);
    }
});
api.MapPost("/operations/collector/camera-tests/{id}/photo", async (HttpContext http, string id) =>
{
    var form = await http.Request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null || form["metadata"].Count != 1) return Error(400, "缺少照片", "BAD_REQUEST");
    var m = JsonNode.Parse(form["metadata"].ToString());
    using var photo = new MemoryStream(); await file.CopyToAsync(photo);
    var bytes = photo.ToArray(); var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    lock (gate)
    {
        var test = cameraTests.FirstOrDefault(t => (string?)t["id"] == id);
        if (test is null || (string?)test["stationId"] != (string?)m?["stationId"]) return Error(404, "摄像头测试任务不存在", "NOT_FOUND");
        if ((string?)test["status"] == "completed" && (string?)test["sha256"] == sha256) return Results.Json(new { job = Copy(test) }, json);
        if (!((string?)test["status"] == "claimed" && Live(test))) return Error(409, "摄像头测试任务已结束或已过期", "JOB_STATE");
        photos[id] = bytes;
        test["status"] = "completed"; test["sha256"] = sha256; test["bytes"] = bytes.Length; test["capturedAt"] = (string?)m?["capturedAt"]; test["photo"] = "/warehouse-projects/photos/" + id;
        return Results.Json(new { job = Copy(test) }, json);
    }
});
api.MapPost("/operations/batches/{id}/collection-jobs/{job}/{action:regex(^(claim|fail|cancel)$)}", async (HttpContext http, string id, string job, string action) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    lock (gate)
    {
        var row = jobs.FirstOrDefault(j => (string?)j["id"] == job && (string?)j["batchId"] == id);
        if (row is null || (string?)row["stationId"] != (string?)body?["stationId"]) return Error(404, "称重任务不存在", "NOT_FOUND");
        if (action == "claim" ? !((string?)row["status"] == "pending" && Live(row)) : !Live(row)) return Error(409, "称重任务已结束或已过期", "JOB_STATE");
        row["status"] = action switch { "claim" => "claimed", "fail" => "failed", _ => "cancelled" };
        if (action != "claim") row["message"] = (string?)body?["message"] ?? "";
        return Results.Json(new { row = Copy(Batch(id)!) }, json);
    }
});

// What an ERP web user does, as plain JSON.
var web = app.MapGroup("/warehouse-projects");
web.MapGet("/", () =>
{
    lock (gate) return Results.Json(new { stations = stations.Values, collectionJobs = jobs, cameraTests, orders = batches }, new JsonSerializerOptions(json) { WriteIndented = true });
});
web.MapGet("/photos/{id}", (string id) => { lock (gate) return photos.TryGetValue(id, out var bytes) ? Results.File(bytes, "image/jpeg") : Error(404, "照片不存在", "NOT_FOUND"); });
// Body: {stationId, batchId, grossKg, scope: "batch" | "box", boxNo}. The job names the station's latest ready reading.
web.MapPost("/collection-jobs", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    lock (gate)
    {
        var batch = Batch((string?)body?["batchId"] ?? "");
        if (!stations.TryGetValue((string?)body?["stationId"] ?? "", out var station)) return Error(404, "采集站不存在", "NOT_FOUND");
        if (batch is null || (string?)batch["status"] != "draft") return Error(409, "进仓单不存在或已结束", "BATCH_CLOSED");
        if (station["scale"] is not JsonObject scale || (bool?)scale["ready"] != true) return Error(409, "采集站没有稳定毛重", "SCALE_NOT_READY");
        var scope = (string?)body?["scope"] ?? "batch"; var boxNo = scope == "box" ? (string?)body?["boxNo"] ?? "" : "";
        if (scope == "box" && !batch["items"]!.AsArray().Any(i => (string?)i!["boxNo"] == boxNo)) return Error(400, "箱号不属于此进仓单", "BAD_BOX");
        var job = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("D"), ["stationId"] = (string?)station["stationId"], ["stationOwnerId"] = (string?)station["operatorId"], ["merchantId"] = (string?)batch["merchantId"],
            ["scope"] = scope, ["boxNo"] = boxNo, ["status"] = "pending", ["createdAt"] = Now(), ["expiresAt"] = Now().AddMinutes(1), ["batchId"] = (string?)batch["id"],
            ["baseRevision"] = (int)batch["revision"]!, ["expectedReadingId"] = (string?)scale["readingId"], ["expectedGrossKg"] = (decimal?)body?["grossKg"],
        };
        jobs.Add(job);
        return Results.Json(job, json);
    }
});
// Body: {stationId}.
web.MapPost("/camera-tests", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    lock (gate)
    {
        if (!stations.TryGetValue((string?)body?["stationId"] ?? "", out var station)) return Error(404, "采集站不存在", "NOT_FOUND");
        var test = new JsonObject { ["id"] = Guid.NewGuid().ToString("D"), ["stationId"] = (string?)station["stationId"], ["status"] = "pending", ["createdAt"] = Now(), ["expiresAt"] = Now().AddMinutes(1) };
        cameraTests.Add(test);
        return Results.Json(test, json);
    }
});
web.MapPost("/batches/{id}/finish", (string id) =>
{
    lock (gate)
    {
        var batch = Batch(id);
        if (batch is null) return Error(404, "进仓单不存在", "NOT_FOUND");
        batch["status"] = "stored"; batch["revision"] = (int)batch["revision"]! + 1;
        return Results.Json(batch, json);
    }
});

app.Run();
