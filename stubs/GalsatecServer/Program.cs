// Stand-in of the product's server, so the app and its client's tests have a server on this machine. It
// answers, over HTTPS on 127.0.0.1 with a self-signed certificate, the endpoints the app's GalsatecClient
// calls, with their verbs and JSON fields, doing the work on its own root folder (see Store.cs). Sign-in is
// plain: it accepts the one user its command line names.
//
//   dotnet run --project stubs/GalsatecServer -- --port 8085 --user alice --password secret --root /tmp/galsatec-data
//     [--otp 123456]          sign-in then asks for this code as a second factor
//     [--token-lifetime 3600] seconds an auth token lasts before the client must refresh it
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GalsatecServer;

var options = Options.Parse(args);
Directory.CreateDirectory(options.Root);
var store = new Store(options);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    kestrel.Listen(IPAddress.Loopback, options.Port, listen => listen.UseHttps(SelfSignedCertificate()));
});
var app = builder.Build();

// Sign-in

app.MapGet("/login", () => Results.Text("Galsatec stand-in server"));

app.MapGet("/auth/mechanisms", () => Results.Json(new Dictionary<string, object> { ["mechanisms"] = new[] { "legacy" } }));

app.MapPost("/login", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    if (form["username"] != options.User || form["password"] != options.Password)
    {
        return Error(401, "INVALID_CREDENTIALS");
    }
    if (options.Otp != null && !store.IsTrustedDevice(ctx.Request.Headers["GALSATEC-OTP-TRUSTED-DEVICE"]))
    {
        return Error(401, "TWOFACTOR_REQUIRED", new Dictionary<string, object>
        {
            ["token"] = store.IssuePendingToken(), ["allow_trusted_devices"] = true, ["allow_backup_codes"] = false,
            ["trust_default"] = true, ["provider"] = "galsatec"
        });
    }
    return Results.Json(store.IssueTokens());
});

app.MapPost("/token/refresh", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    return store.UseRefreshToken(form["refresh_token"]) ? Results.Json(store.IssueTokens()) : Error(401, "REFRESH_TOKEN_INVALID");
});

app.MapPost("/two-factor/authenticate", async (HttpContext ctx) =>
{
    if (store.CheckToken(ctx.Request) != TokenState.Pending)
    {
        return Error(401, "TOKEN_EXPIRED");
    }
    var form = await ctx.Request.ReadFormAsync();
    if (form["otp"] != options.Otp)
    {
        return Error(400, "PASSWORD_INCORRECT");
    }
    store.EndPendingToken(ctx.Request);
    return Results.Json(store.IssueTokens(form["trust_device"] == "1"));
});

app.MapGet("/user/web-token", (string token, string redirect_uri) =>
    token == null || redirect_uri == null ? Error(400, "INVALID_REQUEST")
    : store.IsValidAuthToken(token) ? Results.Redirect(redirect_uri) : Error(401, "TOKEN_EXPIRED"));

// Everything else needs a valid auth token.

var api = app.MapGroup("").AddEndpointFilter(async (context, next) => store.CheckToken(context.HttpContext.Request) switch
{
    TokenState.Valid => await next(context),
    TokenState.Pending => Error(401, "TWOFACTOR_REQUIRED"),
    _ => Error(401, "TOKEN_EXPIRED")
});

api.MapGet("/user/profile", () => Results.Json(new Dictionary<string, object>
{
    ["username"] = options.User, ["display_name"] = options.User, ["volume_label"] = "Galsatec", ["api_version"] = "4.0",
    ["use_sse"] = true, ["use_credentials"] = false, ["can_change_password"] = true, ["search_enabled"] = false,
    ["services"] = new Dictionary<string, object>(), ["security"] = new Dictionary<string, object>(),
    ["scripts"] = new[]
    {
        new Dictionary<string, object>
        {
            ["id"] = "wordcount", ["script"] = 1, ["description"] = "Count words", ["file_types"] = new[] { "txt", "md" },
            ["inputs"] = new[] { new Dictionary<string, object> { ["name"] = "min_length", ["type"] = "number", ["value"] = "1" } }
        }
    }
}));

api.MapPost("/user/password/reset", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    if (form["password"] != options.Password)
    {
        return Error(400, "PASSWORD_INCORRECT");
    }
    options.Password = form["new_password"];
    return Results.Json(new Dictionary<string, object>());
});

api.MapPost("/user/web-token", () => Results.Json(new Dictionary<string, object> { ["token"] = store.IssueAuthToken() }));

api.MapGet("/shares", () => Results.Json(store.ShareDirectories().Select(store.ShareMetadata).ToList()));

// Files

api.MapGet("/metadata/{share}/{**path}", (HttpContext ctx, string share, string path) =>
{
    var full = store.Resolve(share, path);
    if (full == null || !Path.Exists(full))
    {
        return Error(404, "NOT_FOUND");
    }
    var metadata = store.Metadata(store.Share(share).FullName, full, withContents: true);
    var json = JsonSerializer.Serialize(metadata);
    ctx.Response.Headers["Galsatec-Content-Hash"] = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    return Results.Text(json, "application/json");
});

api.MapGet("/files/{share}/{**path}", (string share, string path) =>
{
    var full = store.Resolve(share, path);
    return full != null && File.Exists(full) ? Results.File(full, Store.MimeType(full), enableRangeProcessing: true) : Error(404, "NOT_FOUND");
});

api.MapPut("/files/{share}/{**path}", async (HttpContext ctx, string share, string path, string modified) =>
{
    var full = store.Resolve(share, path);
    if (full == null || !Directory.Exists(Path.GetDirectoryName(full)))
    {
        return Error(404, "NOT_FOUND");
    }
    if (File.Exists(full) && ctx.Request.Headers["GALSATEC-FILE-OVERWRITE"] != "TRUE")
    {
        return Error(409, "FILE_EXISTS");
    }
    var temporary = full + ".upload-" + Guid.NewGuid().ToString("N");
    await using (var file = File.Create(temporary))
    {
        await ctx.Request.Body.CopyToAsync(file);
    }
    File.Move(temporary, full, overwrite: true);
    if (DateTime.TryParse(modified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var date))
    {
        File.SetLastWriteTimeUtc(full, date.ToUniversalTime());
    }
    return FileOperationDone("files.upload", share, full);
});

api.MapMethods("/files/{share}/{**path}", ["CHECKOUT", "CHECKIN"], (HttpContext ctx, string share, string path) =>
{
    var full = store.Resolve(share, path);
    if (full == null || !File.Exists(full))
    {
        return Error(404, "NOT_FOUND");
    }
    store.Checkout(full, ctx.Request.Method == "CHECKOUT");
    return Results.Json(store.Metadata(store.Share(share).FullName, full));
});

api.MapPost("/fileops/{operation}", async (HttpContext ctx, string operation) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string share = form["share"];
    var from = store.Resolve(share, form["path"]);
    if (from == null)
    {
        return Error(404, "NOT_FOUND");
    }

    switch (operation)
    {
        case "create_folder":
            Directory.CreateDirectory(from);
            return FileOperationDone("files.create-folder", share, from);

        case "delete":
            if (!Path.Exists(from))
            {
                return Error(404, "NOT_FOUND");
            }
            var deleted = store.Metadata(store.Share(share).FullName, from);
            if (Directory.Exists(from)) Directory.Delete(from, true); else File.Delete(from);
            store.Forget(from);
            store.Broadcast("files.delete", share, deleted);
            return Results.Json(new Dictionary<string, object>());

        case "copy":
        case "move":
            string toShare = form["to_share"];
            var to = store.Resolve(toShare, form["to_path"]);
            if (to == null || !Path.Exists(from))
            {
                return Error(404, "NOT_FOUND");
            }
            bool overwrite = form["overwrite"] == "1" || ctx.Request.Headers["GALSATEC-FILE-OVERWRITE"] == "TRUE";
            // A file copied onto itself is a duplicate: the copy takes the next free name beside it, "a (1).txt".
            if (operation == "copy" && to == from && !overwrite)
            {
                for (int n = 1; Path.Exists(to); n++)
                {
                    to = Path.Combine(Path.GetDirectoryName(from), $"{Path.GetFileNameWithoutExtension(from)} ({n}){Path.GetExtension(from)}");
                }
            }
            if (Path.Exists(to) && !overwrite)
            {
                return Error(409, "FILE_EXISTS");
            }
            if (operation == "copy") Copy(from, to); else Move(from, to);
            return FileOperationDone(operation == "copy" ? "files.copy" : "files.move", toShare, to);

        default:
            return Error(404, "NOT_FOUND");
    }
});

// Bookmarks and offline files

api.MapGet("/bookmarks", (int? page) =>
{
    const int pageSize = 50;
    var all = store.Bookmarks();
    int number = Math.Max(page ?? 1, 1);
    return Results.Json(new Dictionary<string, object>
    {
        ["items"] = all.Skip((number - 1) * pageSize).Take(pageSize).ToList(),
        ["next_page"] = number * pageSize < all.Count ? number + 1 : -1
    });
});

api.MapPost("/bookmarks", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var full = store.Resolve(form["share"], form["path"]);
    return full != null && Path.Exists(full) ? Results.Json(store.AddBookmark(form["share"], form["path"], form["available_offline"] == "1")) : Error(404, "NOT_FOUND");
});

api.MapPost("/bookmarks/{id}", async (HttpContext ctx, string id) =>
{
    var bookmark = store.Bookmark(id);
    if (bookmark == null)
    {
        return Error(404, "NOT_FOUND");
    }
    var form = await ctx.Request.ReadFormAsync();
    bookmark["available_offline"] = form["available_offline"] == "1";
    return Results.Json(bookmark);
});

api.MapDelete("/bookmarks/{id}", (string id) => store.RemoveBookmark(id) ? Results.Json(new Dictionary<string, object>()) : Error(404, "NOT_FOUND"));

api.MapGet("/offline", () => Results.Json(store.Bookmarks().Where(b => (bool)b["available_offline"])
    .Select(b => new Dictionary<string, object> { ["id"] = b["id"], ["bookmark"] = b }).ToList()));

// Offline items are addressed by the bookmark's id and a path inside the bookmarked item.
string OfflinePath(string id, string path, out string root)
{
    root = null;
    var bookmark = store.Bookmark(id);
    if (bookmark == null || !(bool)bookmark["available_offline"])
    {
        return null;
    }
    root = store.Resolve((string)bookmark["share"], (string)bookmark["path"]);
    var full = Path.GetFullPath(Path.Combine(root, (path ?? "").TrimStart('/')));
    return full == root || full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
}

api.MapGet("/offline/metadata/{id}/{**path}", (string id, string path) =>
{
    var full = OfflinePath(id, path, out var root);
    return full != null && Path.Exists(full) ? Results.Json(store.Metadata(root, full, withContents: true)) : Error(404, "NOT_FOUND");
});

api.MapGet("/offline/files/{id}/{**path}", (string id, string path) =>
{
    var full = OfflinePath(id, path, out _);
    return full != null && File.Exists(full) ? Results.File(full, Store.MimeType(full), enableRangeProcessing: true) : Error(404, "NOT_FOUND");
});

// Mashlets: the one script counts the words of a text file, streaming its progress as it goes.

api.MapPost("/mashlets/{id}/execute", async (HttpContext ctx, string id) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var full = store.Resolve(form["share"], form["path"]);
    if (id != "wordcount" || full == null || !File.Exists(full))
    {
        return Error(404, "NOT_FOUND");
    }

    ctx.Response.ContentType = "application/json";
    var name = Path.GetFileName(full);
    await ctx.Response.WriteAsync(JsonSerializer.Serialize(new[] { new Dictionary<string, object> { ["value"] = "running", ["output"] = $"Counting words in {name}\n" } }));
    await ctx.Response.Body.FlushAsync();
    await Task.Delay(200);

    int.TryParse(form["inputs[min_length]"], out var minLength);
    var words = (await File.ReadAllTextAsync(full)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Count(w => w.Length >= minLength);
    await ctx.Response.WriteAsync(JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["value"] = "complete",
        ["response"] = new Dictionary<string, object>
        {
            ["output"] = "Done\n",
            ["return"] = new Dictionary<string, object> { ["data"] = new Dictionary<string, object> { ["type"] = "alert", ["value"] = $"**{name}** has {words} words" } }
        }
    }));
    return Results.Empty;
});

// Server-sent events: file operations as they happen, with a comment every 20 seconds to keep the stream open.

api.MapGet("/events/sse", async (HttpContext ctx) =>
{
    ctx.Response.ContentType = "text/event-stream";
    var channel = store.Listen();
    try
    {
        await ctx.Response.WriteAsync(": connected\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        while (!ctx.RequestAborted.IsCancellationRequested)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            wait.CancelAfter(TimeSpan.FromSeconds(20));
            string message;
            try
            {
                message = await channel.Reader.ReadAsync(wait.Token);
            }
            catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
            {
                message = ": keep-alive\n\n";
            }
            await ctx.Response.WriteAsync(message, ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        store.StopListening(channel);
    }
    return Results.Empty;
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Galsatec stand-in server: https://127.0.0.1:{options.Port} (user '{options.User}', root '{options.Root}')"));
app.Run();

IResult Error(int status, string code, Dictionary<string, object> extra = null) =>
    Results.Json(new Dictionary<string, object> { ["code"] = code, ["extra"] = extra ?? new Dictionary<string, object>() }, statusCode: status);

IResult FileOperationDone(string action, string share, string full)
{
    var metadata = store.Metadata(store.Share(share).FullName, full);
    store.Broadcast(action, share, metadata);
    return Results.Json(metadata);
}

static void Copy(string from, string to)
{
    if (File.Exists(from))
    {
        File.Copy(from, to, overwrite: true);
        return;
    }
    Directory.CreateDirectory(to);
    foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
    {
        Copy(entry.FullName, Path.Combine(to, entry.Name));
    }
}

static void Move(string from, string to)
{
    if (File.Exists(from)) File.Move(from, to, overwrite: true);
    else
    {
        if (Directory.Exists(to)) Directory.Delete(to, true);
        Directory.Move(from, to);
    }
}

// The certificate is made at each start for 127.0.0.1 and localhost.
static X509Certificate2 SelfSignedCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
}
