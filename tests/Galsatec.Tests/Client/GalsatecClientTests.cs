using Galsatec.Exceptions;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using Xunit;

namespace Galsatec.Tests.Client;

/// <summary>
/// Turning off parallelization keeps this collection from running alongside others that use the
/// same static client.
/// </summary>
[CollectionDefinition(nameof(GalsatecClientTests), DisableParallelization = true)]
public class GalsatecClientCollection;

/// <summary>
/// The app's server client against the server stand-in: sign-in, the profile, shares, listing,
/// download and upload, and the failures the app branches on. The client is one shared instance,
/// so these run one at a time.
/// </summary>
[Collection(nameof(GalsatecClientTests))]
public class GalsatecClientTests
{
    static GalsatecClientTests()
    {
        // The stand-in's certificate is self-signed for 127.0.0.1.
        LoginManager.AllowInsecureForSession = true;
    }

    [Fact]
    public async Task SignsInAndReadsProfileSharesAndFolder()
    {
        using var server = new StandInServer();

        Assert.True(NetUtils.ValidateServerAddress(server.Address, out var address));
        // RetrieveSignInMechanisms does not return a Task, so its result is wrapped. Both of its
        // error callbacks report through done.
        var mechanisms = await Call<List<string>>(done => Task.FromResult(GalsatecClient.RetrieveSignInMechanisms(address, m => done(m, null), e => done(null, e), e => done(null, e))));
        Assert.Equal([GalsatecSignInMechanism.LegacySignInMechanism], mechanisms.Result);

        // A null error means the sign-in went through.
        Assert.Null(await SignIn(server, StandInServer.Password));
        // Reached only through the session's insecure consent: Settings shows it as not trusted.
        Assert.False(GalsatecBaseClient.IsTrustedCertificate);

        var profile = await Call<GalsatecUserProfile>(done => GalsatecClient.GetUserData(true, p => done(p, null), e => done(null, e)));
        Assert.Equal(StandInServer.User, profile.Result.Username);
        Assert.Equal("wordcount", Assert.Single(profile.Result.Mashlets).Id);

        var share = await Documents();
        // The success callback passes the listing's JSON text as its first argument, and only that
        // is kept.
        var listing = await Call<string>(done => GalsatecClient.ListDirectoryContents(share, "/", null, TimeSpan.Zero, false, null, (metadata, hash, same, cache) => done(metadata, null), e => done(null, e)));
        // The JSON's "contents" array holds one object per entry, and the fresh root holds only
        // a.txt.
        var contents = DictUtils.GetList<Dictionary<string, object>>(JSONUtils.DictionaryForJSON(listing.Result), "contents");
        Assert.Equal("a.txt", DictUtils.GetString(Assert.Single(contents), "name"));
    }

    [Fact]
    public async Task DownloadsAndUploadsFiles()
    {
        using var server = new StandInServer();
        Assert.Null(await SignIn(server, StandInServer.Password));
        var share = await Documents();

        using (var stream = await GalsatecClient.GetReadStreamForFilePath(share, "a.txt", false))
        {
            Assert.Equal(StandInServer.FileText, await new StreamReader(stream!).ReadToEndAsync());
        }

        var local = Path.Combine(server.Root, "upload-source.bin");
        // 100,000 bytes cycling through 0 to 255, so a byte-for-byte comparison catches any
        // reordering or loss.
        File.WriteAllBytes(local, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
        // A fixed UTC time, so the server-written modification time can be compared exactly.
        var modified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        long reported = 0;
        var uploaded = await Call<GalsatecFile>(done => GalsatecClient.UploadFile(share, "/b.bin", false, local, modified,
            (sent, total) => { reported = sent; return true; }, f => done(f, null), e => done(null, e)));

        var written = new FileInfo(Path.Combine(server.Root, "Documents", "b.bin"));
        Assert.Null(uploaded.Error);
        Assert.Equal("/b.bin", uploaded.Result.ServerPath);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(written.FullName));
        Assert.Equal(modified, written.LastWriteTimeUtc);
        Assert.Equal(100_000, reported);

        // Once there, the file is only replaced when asked to overwrite it.
        var again = await Call<GalsatecFile>(done => GalsatecClient.UploadFile(share, "/b.bin", false, local, modified, null, f => done(f, null), e => done(null, e)));
        // The same path again with the same false argument gives a bad-request error.
        Assert.IsType<GalsatecBadRequestException>(again.Error.Exception);
    }

    [Fact]
    public async Task AnUploadBodyIsSentAgainWhenTheHandlerResendsIt()
    {
        // A redirect or an authentication challenge makes the handler send the same content twice.
        using var content = new ProgressHttpContent(new MemoryStream("body"u8.ToArray()), 4, new GalsatecCancelToken(), null);
        foreach (var send in new[] { 1, 2 })
        {
            var sent = new MemoryStream();
            await content.CopyToAsync(sent);
            Assert.Equal("body"u8.ToArray(), sent.ToArray());
        }
    }

    [Fact]
    public async Task SignInRefusesWrongPassword()
    {
        using var server = new StandInServer();
        // Stores the wrong password where LoginManager.SignIn reads it; the SignIn helper sets
        // details on the client instead.
        LoginConfiguration.SaveLogin(new GalsatecLogin(server.Address, StandInServer.User, "wrong"));
        var result = new TaskCompletionSource<GalsatecError>();

        LoginManager.SignIn(false, true, (success, error) => result.TrySetResult(error));

        var refused = await result.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.IsType<GalsatecInvalidCredentialsException>(refused.Exception);
        // Wrong credentials are not the kind of error that asks the user to sign in again.
        Assert.False(GalsatecBaseClient.DoesUserNeedsToSignInAgainForError(refused, false));
    }

    [Fact]
    public async Task RenewsAnExpiredTokenAndRetries()
    {
        // A 2-second token lifetime; the 2.5-second wait below leaves the token expired before the
        // next call.
        using var server = new StandInServer("--token-lifetime", "2");
        Assert.Null(await SignIn(server, StandInServer.Password));
        await Task.Delay(TimeSpan.FromSeconds(2.5));

        // The client must renew the token and retry on its own, so the caller sees no error.
        var shares = await Call<List<GalsatecShare>>(done => GalsatecClient.GetShares(false, s => done(s, null), e => done(null, e)));

        Assert.Null(shares.Error);
        Assert.Equal("Documents", Assert.Single(shares.Result).Name);
    }

    [Fact]
    public async Task AsksToSignInAgainWhenTheRefreshIsRefused()
    {
        using var server = new StandInServer();
        Assert.Null(await SignIn(server, StandInServer.Password));
        server.Stop();
        // After a restart the server holds none of the earlier tokens, so the client's refresh is
        // refused.
        server.Start();

        var shares = await Call<List<GalsatecShare>>(done => GalsatecClient.GetShares(false, s => done(s, null), e => done(null, e)));

        Assert.IsType<GalsatecRevokedException>(shares.Error.Exception);
        // A revoked session is the case that asks the user to sign in again.
        Assert.True(GalsatecBaseClient.DoesUserNeedsToSignInAgainForError(shares.Error, false));
    }

    [Fact]
    public async Task GoesOfflineWhenTheServerIsGone()
    {
        using var server = new StandInServer();
        Assert.Null(await SignIn(server, StandInServer.Password));
        var offline = new TaskCompletionSource<string>();
        // Static, so it is cleared in finally and later tests are not notified.
        GalsatecBaseClient.OfflineListener = message => offline.TrySetResult(message);
        server.Stop();

        try
        {
            var shares = await Call<List<GalsatecShare>>(done => GalsatecClient.GetShares(false, s => done(s, null), e => done(null, e)));

            // With the process gone, the call fails as an unknown host, and the offline listener
            // gets a message.
            Assert.IsType<GalsatecUnknownHostException>(shares.Error.Exception);
            Assert.NotNull(await offline.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            GalsatecBaseClient.OfflineListener = null;
        }
    }

    [Fact]
    public async Task AnswersTheSecondFactorChallenge()
    {
        using var server = new StandInServer("--otp", "123456");

        // The password alone stops at the challenge, raised as its own exception type.
        Assert.IsType<Galsatec2FAChallengeException>((await SignIn(server, StandInServer.Password)).Exception);

        var answered = await Call<Galsatec2FARequired>(done => GalsatecClient.SendTwoFactorAuthenticationChallengeResponse(
            new Galsatec2FAChallengeAnswer("123456", false), r => done(r, null), e => done(null, e)));
        Assert.Null(answered.Error);
        // A share listing succeeding after the answer shows the session is usable.
        Assert.NotNull(await Documents());
    }

    [Fact]
    public void SignsWithTheKeyFromABase64UrlTokenWithoutPuttingItInTheAddress()
    {
        // Token parts are base64url: this payload's encoding holds a '_' (from "Zoë").
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"sub\":\"alice\",\"iss\":\"https://127.0.0.1:8443\",\"name\":\"Zoë\"}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // A three-part token with its payload in base64url, plus a signing_key field that the
        // signer keeps apart from the URL.
        GalsatecRequestSigner.SetupSigningKeyForAuthToken(new GalsatecTokens(new Dictionary<string, object> { ["token"] = $"e30.{payload}.c2ln", ["signing_key"] = "device-key-1234" }));
        try
        {
            var url = GalsatecRequestSigner.UrlForWebRequestWithEndpoint("https://127.0.0.1:8443/search");

            Assert.Contains("device_signing=1", url);
            // The URL carries only the flag, never the key itself.
            Assert.DoesNotContain("device-key-1234", url);
        }
        finally
        {
            // Deleted so later requests are not signed with this key.
            GalsatecRequestSigner.DeleteSigningKey();
        }
    }

    [Fact]
    public void ReadsTheAddressOfAGoogleDocsShortcut()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("galsatec-gdoc-").FullName, "Notes.gdoc");
        // A shortcut file whose JSON line comes before an InternetShortcut section; the expected
        // address is the one on its URL= line.
        File.WriteAllText(path, "{\"doc_id\":\"1i5ZXJ9Ltlwa\"}\n[InternetShortcut]\nURL=https://docs.google.com/document/d/1i5ZXJ9Ltlwa/edit?usp=drivesdk\n");

        Assert.Equal("https://docs.google.com/document/d/1i5ZXJ9Ltlwa/edit?usp=drivesdk", NetUtils.ExtractUrlFromLocalGoogleSuiteFile(path));
    }

    //
    // Helpers
    //

    private static async Task<GalsatecError> SignIn(StandInServer server, string password)
    {
        // Sets the credentials Login will use, then signs in; only the error half of the answer is
        // returned.
        GalsatecClient.SetLoginDetails(new GalsatecLogin(server.Address, StandInServer.User, password));
        return (await Call<GalsatecLogin>(done => GalsatecClient.Login(false, true, l => done(l, null), e => done(null, e)))).Error;
    }

    private static async Task<GalsatecShare> Documents()
    {
        var shares = await Call<List<GalsatecShare>>(done => GalsatecClient.GetShares(false, s => done(s, null), e => done(null, e)));
        // Single throws unless exactly one share is named Documents.
        return shares.Result.Single(s => s.Name == "Documents");
    }

    /// <summary>
    /// Runs a call that answers through callbacks and waits for its answer.
    /// </summary>
    private static async Task<(T Result, GalsatecError Error)> Call<T>(Func<Action<T, GalsatecError>, Task> call)
    {
        // Continuations run asynchronously, so a callback that completes the answer does not
        // resume the test inline on the client's thread.
        var answer = new TaskCompletionSource<(T, GalsatecError)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call's own Task is awaited first, though its callback may fire before or after that
        // Task completes.
        await call((result, error) => answer.TrySetResult((result, error)));
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
