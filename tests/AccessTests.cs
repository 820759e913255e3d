/*
 * Exercises the account sign-in and game-ticket code against a fake HTTP handler and throwaway
 * folders. The tests cover the browser device-code login and its saved token, polling back-off and
 * expiry, and how service refusals and unauthorized replies surface. They also cover which failure
 * GameTicket.Check names for each broken field, and the single log line written when a fetched
 * ticket is rejected. Tickets are signed here with freshly generated RSA keys, so each check runs
 * against key material the test supplies.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Talrerel.Access;
using Talrerel.Launcher.Core;
using Xunit;
using static Talrerel.Access.GameTicketFailure;

namespace Talrerel.Tests;

public class AccessTests
{
    /// <summary>
    /// Builds the ticket envelope the tests feed to GameTicket. The fields are joined by newlines,
    /// UTF-8 encoded and Base64'd, then a dot follows, then a Base64 RSA SHA-256 PKCS#1 signature
    /// over those same header bytes. For fields a and b this gives Base64 of "a\nb", a dot, then
    /// the signature.
    /// </summary>
    static string Sign(RSA key, params string[] fields)
    {
        var header = Encoding.UTF8.GetBytes(string.Join('\n', fields));
        return Convert.ToBase64String(header) + "." + Convert.ToBase64String(key.SignData(header, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public async Task SignInLastsAcrossRestarts()
    {
        var storage = Path.Combine(Support.Folder(), "account.json");
        var polls = new List<string>();
        var handler = new Handler(request =>
        {
            // Only the device-code request is matched by path; every other request counts as a
            // poll, and its body is kept so the test can check the device code was sent. An
            // interval of zero keeps the test from waiting between polls.
            if (request.RequestUri!.AbsolutePath == "/v1/auth/device")
                return Handler.Json($"{{\"deviceCode\":\"d1\",\"userCode\":\"U1\",\"verificationUrl\":\"https://api.test/verify\",\"expiresAt\":\"{DateTimeOffset.UtcNow.AddMinutes(1):O}\",\"interval\":0}}");
            polls.Add(request.Content!.ReadAsStringAsync().Result);
            // The first two polls answer pending with 202 and the third returns the token, so a
            // successful login polls exactly three times.
            return polls.Count < 3 ? Handler.Json("{\"status\":\"pending\",\"interval\":0}", HttpStatusCode.Accepted) : Handler.Json("{\"accessToken\":\"t1\"}");
        });
        var access = new AccessService(Support.Config, storage, handler);
        Assert.Null(access.Current);

        var login = await access.StartBrowserLogin(CancellationToken.None);
        Assert.Equal("U1", login.UserCode);
        await access.CompleteBrowserLogin(login, CancellationToken.None);

        Assert.Equal("t1", access.Current.AccessToken);
        Assert.Equal(3, polls.Count);
        Assert.Contains("d1", polls[0]);
        // A second service built on the same storage file must see the token, showing the sign-in
        // was written to account.json.
        Assert.Equal("t1", new AccessService(Support.Config, storage, handler).Current.AccessToken);
    }

    [Fact]
    public async Task PollingSlowsDownAndStopsAtExpiry()
    {
        var polls = 0;
        // Every poll answers slow_down with a one-second interval. The login expires three seconds
        // out, yet the test expects one poll and at least six seconds before TimeoutException.
        var handler = new Handler(_ => { polls++; return Handler.Json("{\"status\":\"slow_down\",\"interval\":1}", HttpStatusCode.Accepted); });
        var access = new AccessService(Support.Config, Path.Combine(Support.Folder(), "account.json"), handler);
        var clock = Stopwatch.StartNew();

        await Assert.ThrowsAsync<TimeoutException>(() =>
            access.CompleteBrowserLogin(new BrowserLogin("d1", "U1", "https://api.test/verify", DateTimeOffset.UtcNow.AddSeconds(3), 1), CancellationToken.None));

        Assert.Equal(1, polls);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(6));
        Assert.Null(access.Current);
    }

    [Fact]
    public async Task PrepareEndsInTheServiceRefusal()
    {
        var folder = Support.Folder();
        // Every request gets a 403 with a structured error body, and the message inside that body
        // must become the exception message.
        var handler = new Handler(_ => Handler.Json("{\"error\":{\"code\":\"ticket_refused\",\"message\":\"No tickets here.\"}}", HttpStatusCode.Forbidden));
        var launch = new GameLaunchAccess(Support.SignedIn(folder, handler), folder, "device", Support.Config);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => launch.Prepare("local-host", CancellationToken.None));

        Assert.Equal("No tickets here.", error.Message);
        // Exactly one request is made and it carries the account token, so Prepare does not retry
        // after a refusal.
        Assert.Contains("Bearer account", handler.Seen.Single());
        // A refused ticket must leave no lease and must not create the game-access folder.
        Assert.False(launch.HasLeases);
        Assert.False(Directory.Exists(Path.Combine(folder, "game-access")));
    }

    [Fact]
    public async Task UnauthorizedTicketRequestSignsOut()
    {
        var folder = Support.Folder();
        // A 401 on the ticket request signs the user out: the current account is cleared and
        // account.json is deleted.
        var access = Support.SignedIn(folder, new Handler(_ => Handler.Json("{}", HttpStatusCode.Unauthorized)));

        await Assert.ThrowsAsync<HttpRequestException>(() => access.GetGameTicket("device", "b", "n", "play", CancellationToken.None));

        Assert.Null(access.Current);
        Assert.False(File.Exists(Path.Combine(folder, "account.json")));
    }

    [Fact]
    public void EveryTicketFailureIsNamedInOrder()
    {
        using var key = RSA.Create(2048);
        var parameters = key.ExportParameters(false);
        string modulus = Convert.ToBase64String(parameters.Modulus!), exponent = Convert.ToBase64String(parameters.Exponent!);
        // Token returns a valid ticket by default and can overwrite one field by index, so a
        // single failure is triggered. The assertions below match the fields as tag, nonce,
        // account, binding, role, issue time, expiry and mode.
        string Token(int field = -1, string value = null)
        {
            string[] fields = [GameTicket.Tag, "n", Guid.NewGuid().ToString(), "b", "player", "100", "200", "play"];
            if (field >= 0) fields[field] = value;
            return Sign(key, fields);
        }
        // Check defaults to now = 150, inside the ticket's 100 to 200 window, and lets one case
        // swap in another public modulus.
        GameTicketFailure Check(string token, long now = 150, string keyModulus = null) =>
            GameTicket.Check(token, keyModulus ?? modulus, exponent, "n", "b", "play", now, out _);

        Assert.True(GameTicket.TryRead(Token(), modulus, exponent, "n", "b", "play", 150, out var ticket));
        Assert.Equal(("n", "b", "play", 200L), (ticket.Nonce, ticket.Binding, ticket.Mode, ticket.ExpiresAt));
        Assert.Equal(MalformedEnvelope, Check("no-dot"));
        Assert.Equal(MalformedEnvelope, Check("!!.!!"));
        // A zero-filled signature of key length and a signature from another key both give
        // InvalidSignature, while a modulus that cannot form a usable key gives CryptoFailure
        // instead.
        Assert.Equal(InvalidSignature, Check(Token().Split('.')[0] + "." + Convert.ToBase64String(new byte[256])));
        using (var other = RSA.Create(2048)) Assert.Equal(InvalidSignature, Check(Sign(other, GameTicket.Tag, "n", Guid.NewGuid().ToString(), "b", "player", "100", "200", "play")));
        Assert.Equal(CryptoFailure, Check(Token(), keyModulus: Convert.ToBase64String(new byte[256])));
        Assert.Equal(InvalidPayload, Check(Sign(key, GameTicket.Tag, "n")));
        Assert.Equal(InvalidPayload, Check(Token(0, "OTHER-1")));
        Assert.Equal(InvalidPayload, Check(Token(5, "soon")));
        Assert.Equal(NonceMismatch, Check(Token(1, "m")));
        Assert.Equal(BindingMismatch, Check(Token(3, "c")));
        Assert.Equal(ModeMismatch, Check(Token(7, "local-host")));
        Assert.Equal(InvalidAccount, Check(Token(2, "someone")));
        Assert.Equal(InvalidRole, Check(Token(4, "admin")));
        // Expiry set equal to issue time gives InvalidTime, not Expired, even though now = 150 is
        // past it.
        Assert.Equal(InvalidTime, Check(Token(6, "100")));
        // With issue 100 and expiry 200, now = 99 is before issue and gives ClockBehind. Now = 200
        // already counts as Expired, so the expiry second itself is outside the window.
        Assert.Equal(ClockBehind, Check(Token(), now: 99));
        Assert.Equal(Expired, Check(Token(), now: 200));
    }

    [Fact]
    public async Task RejectedTicketGivesItsCodeAndOneLogLine()
    {
        var folder = Support.Folder();
        using var key = RSA.Create(2048);
        var now = GameTicket.UnixNow;
        // The times sit around the present, but the ticket is signed with a throwaway key, so
        // validation must fail on the signature.
        var token = Sign(key, GameTicket.Tag, "n", Guid.NewGuid().ToString(), "b", "player", (now - 10).ToString(), (now + 600).ToString(), "play");
        var access = Support.SignedIn(folder, new Handler(_ =>
        {
            var response = Handler.Json($"{{\"ticket\":\"{token}\"}}");
            // The response Date is set 30 seconds ahead so the log line can report the server
            // clock offset; 29 is also accepted in case a second ticks between the two readings.
            response.Headers.Date = DateTimeOffset.UtcNow.AddSeconds(30);
            return response;
        }));

        var error = await Assert.ThrowsAsync<GameTicketValidationException>(() => access.GetGameTicket("device", "b", "n", "play", CancellationToken.None));

        Assert.Equal("ticket_signature", error.Code);
        // Exactly one log line is written, ending with the reason, the offset and the launcher
        // version. It must not contain the start of the ticket header, which keeps ticket contents
        // out of the log.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(folder, "logs", "game-access.log")));
        Assert.Matches(@"event=ticket_rejected reason=ticket_signature server_minus_local_seconds=(29|30) launcher=1\.0\.0\.0$", line);
        Assert.DoesNotContain(token.Split('.')[0][..16], line);
    }
}
