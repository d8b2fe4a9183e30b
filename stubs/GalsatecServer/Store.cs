// Stand-in of the product's server (see Program.cs): its data. The shares are the folders at the top of
// the root folder and their files are the files under them; tokens, bookmarks, check-outs and the event
// streams are kept in memory while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.StaticFiles;

namespace GalsatecServer;

class Options
{
    public int Port = 8085;
    public string User = "alice";
    public string Password = "secret";
    public string Root = "galsatec-data";
    /// <summary>With a code, sign-in asks for it as a second factor.</summary>
    public string Otp;
    public TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[i + 1]); break;
                case "--user": options.User = args[i + 1]; break;
                case "--password": options.Password = args[i + 1]; break;
                case "--root": options.Root = args[i + 1]; break;
                case "--otp": options.Otp = args[i + 1]; break;
                case "--token-lifetime": options.TokenLifetime = TimeSpan.FromSeconds(double.Parse(args[i + 1])); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        options.Root = Path.GetFullPath(options.Root);
        return options;
    }
}

enum TokenState { Valid, Expired, Pending }

class Store(Options options)
{
    public Options Options { get; } = options;
    public string Issuer => $"https://127.0.0.1:{Options.Port}";

    //
    // Tokens
    //

    readonly ConcurrentDictionary<string, DateTime> authTokens = new();
    readonly ConcurrentDictionary<string, bool> refreshTokens = new();
    readonly ConcurrentDictionary<string, bool> pendingTokens = new();
    readonly ConcurrentDictionary<string, bool> trustedDevices = new();

    /// <summary>
    /// Auth tokens look like the product's: base64 header, claims ("sub", "iss", "iat", "exp") and
    /// signature, joined by dots.
    /// </summary>
    string NewAuthToken()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["sub"] = Options.User, ["iss"] = Issuer, ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.Add(Options.TokenLifetime).ToUnixTimeSeconds(), ["jti"] = Guid.NewGuid().ToString("N")
        });
        return $"{Base64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")}.{Base64(claims)}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}";
    }

    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=');

    public string IssueAuthToken()
    {
        var token = NewAuthToken();
        authTokens[token] = DateTime.UtcNow.Add(Options.TokenLifetime);
        return token;
    }

    public Dictionary<string, object> IssueTokens(bool trustDevice = false)
    {
        var token = IssueAuthToken();
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        refreshTokens[refresh] = true;
        var extra = new Dictionary<string, object> { ["token"] = token, ["refresh_token"] = refresh };
        if (trustDevice)
        {
            var trusted = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            trustedDevices[trusted] = true;
            extra["trusted-device"] = trusted;
        }
        return new Dictionary<string, object> { ["code"] = "OK", ["extra"] = extra };
    }

    public string IssuePendingToken()
    {
        var token = NewAuthToken();
        pendingTokens[token] = true;
        return token;
    }

    public bool UseRefreshToken(string refresh) => refresh != null && refreshTokens.TryRemove(refresh, out _);

    public bool IsTrustedDevice(string code) => code != null && trustedDevices.ContainsKey(code);

    public TokenState CheckToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
        if (token != null && pendingTokens.ContainsKey(token))
        {
            return TokenState.Pending;
        }
        return IsValidAuthToken(token) ? TokenState.Valid : TokenState.Expired;
    }

    /// <summary>An auth token that this server issued and that has not expired.</summary>
    public bool IsValidAuthToken(string token) => token != null && authTokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;

    public void EndPendingToken(HttpRequest request) => pendingTokens.TryRemove(request.Headers.Authorization.ToString()["Bearer ".Length..], out _);

    //
    // Shares and files
    //

    public static string ShareId(string name) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(name)))[..8].ToLowerInvariant();

    public IEnumerable<DirectoryInfo> ShareDirectories() =>
        new DirectoryInfo(Options.Root).EnumerateDirectories().Where(d => !d.Name.StartsWith('.')).OrderBy(d => d.Name, StringComparer.Ordinal);

    public DirectoryInfo Share(string shareId) => ShareDirectories().FirstOrDefault(d => ShareId(d.Name) == shareId);

    public Dictionary<string, object> ShareMetadata(DirectoryInfo share) => new()
    {
        ["id"] = ShareId(share.Name), ["name"] = share.Name, ["writable"] = true, ["enable_thumbnails"] = false,
        ["extra"] = new Dictionary<string, object>
        {
            ["seekable"] = true, ["unique_names"] = true,
            ["checkout"] = new Dictionary<string, object> { ["configured"] = true, ["enabled"] = true, ["manage"] = false }
        }
    };

    /// <summary>
    /// The full path of a share-relative path, or null outside the share.
    /// </summary>
    public string Resolve(string shareId, string relativePath)
    {
        var share = Share(shareId);
        if (share == null)
        {
            return null;
        }
        var full = Path.GetFullPath(Path.Combine(share.FullName, (relativePath ?? "").TrimStart('/')));
        return full == share.FullName || full.StartsWith(share.FullName + Path.DirectorySeparatorChar) ? full : null;
    }

    public static string RelativePath(string root, string full) => full == root ? "/" : "/" + Path.GetRelativePath(root, full).Replace('\\', '/');

    readonly ConcurrentDictionary<string, DateTime> checkouts = new();

    public void Checkout(string full, bool checkout)
    {
        if (checkout) checkouts[full] = DateTime.UtcNow; else checkouts.TryRemove(full, out _);
    }

    public void Forget(string full) => checkouts.TryRemove(full, out _);

    /// <summary>
    /// A file or folder as the client reads it; a folder listed with its contents.
    /// </summary>
    public Dictionary<string, object> Metadata(string root, string full, bool withContents = false)
    {
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        bool isDir = info is DirectoryInfo;
        var extra = new Dictionary<string, object>();
        // A check-out carries its user only when it is someone else's: here every check-out is the one user's.
        if (checkouts.TryGetValue(full, out var date))
        {
            extra["checkout"] = new Dictionary<string, object> { ["active"] = true, ["date"] = date.ToString("o") };
        }
        var metadata = new Dictionary<string, object>
        {
            ["name"] = full == root ? "" : info.Name,
            ["path"] = RelativePath(root, full),
            ["size"] = isDir ? 0 : ((FileInfo)info).Length,
            ["modified"] = info.LastWriteTimeUtc.ToString("o"),
            ["is_dir"] = isDir,
            ["hidden"] = info.Name.StartsWith('.'),
            ["mimetype"] = isDir ? "inode/directory" : MimeType(info.Name),
            ["extra"] = extra
        };
        if (isDir && withContents)
        {
            metadata["contents"] = ((DirectoryInfo)info).EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal)
                                                          .Select(i => Metadata(root, i.FullName)).ToList();
        }
        return metadata;
    }

    static readonly FileExtensionContentTypeProvider MimeTypes = new();

    public static string MimeType(string name) => MimeTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";

    //
    // Bookmarks
    //

    readonly List<Dictionary<string, object>> bookmarks = [];
    int nextBookmarkId = 1;

    public Dictionary<string, object> AddBookmark(string shareId, string path, bool offline)
    {
        var full = Resolve(shareId, path);
        var bookmark = new Dictionary<string, object>
        {
            ["id"] = (nextBookmarkId++).ToString(), ["share"] = shareId, ["path"] = path.TrimStart('/'), ["name"] = Path.GetFileName(full),
            ["mimetype"] = Directory.Exists(full) ? "inode/directory" : MimeType(full), ["is_dir"] = Directory.Exists(full),
            ["available_offline"] = offline, ["created"] = DateTime.UtcNow.ToString("o")
        };
        lock (bookmarks) bookmarks.Add(bookmark);
        return bookmark;
    }

    public List<Dictionary<string, object>> Bookmarks()
    {
        lock (bookmarks) return bookmarks.OrderBy(b => (string)b["name"], StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Dictionary<string, object> Bookmark(string id)
    {
        lock (bookmarks) return bookmarks.FirstOrDefault(b => (string)b["id"] == id);
    }

    public bool RemoveBookmark(string id)
    {
        lock (bookmarks) return bookmarks.RemoveAll(b => (string)b["id"] == id) > 0;
    }

    //
    // Server-sent events
    //

    readonly List<Channel<string>> listeners = [];
    long nextEventId = 1;

    public Channel<string> Listen()
    {
        var channel = Channel.CreateUnbounded<string>();
        lock (listeners) listeners.Add(channel);
        return channel;
    }

    public void StopListening(Channel<string> channel)
    {
        lock (listeners) listeners.Remove(channel);
    }

    /// <summary>
    /// Tells every listening client of a file operation ("files.upload", "files.delete", ...).
    /// </summary>
    public void Broadcast(string action, string shareId, Dictionary<string, object> file)
    {
        var data = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["action"] = action, ["share"] = new Dictionary<string, object> { ["id"] = shareId }, ["file"] = file, ["requested_by"] = Options.User
        });
        lock (listeners)
        {
            var message = $"id: {nextEventId++}\nevent: message\ndata: {data}\n\n";
            foreach (var listener in listeners)
            {
                listener.Writer.TryWrite(message);
            }
        }
    }
}
