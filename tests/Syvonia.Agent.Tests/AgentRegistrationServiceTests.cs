/*
 * Tests AgentRegistrationService against a PortalRig that returns its queued answers in order and
 * records each request with its JSON body. Each test then checks both what reached the portal and
 * what the registration store holds afterwards. Enrollment, the pairing start, repeated completion
 * calls and the status check are each covered for success and refusal. Link gives the rig the
 * stored token stored-token under installation id stored-install without sending a request, and
 * several asserts rely on that.
 */
namespace Syvonia.Agent.Tests;

public sealed class AgentRegistrationServiceTests
{
    /// <summary>
    /// Its expiresAt ends in Z, so the parsed time can be checked as 20:00 UTC.
    /// </summary>
    private const string PairingStarted =
        """{"success":true,"pairing":{"code":"K7Q2","claimUrl":"http://127.0.0.1:5080/claim/K7Q2","computerName":"PC-01","expiresAt":"2026-12-14T20:00:00Z"}}""";

    [Fact]
    public async Task EnsureRegisteredAsync_EnrollsOnceWithTheCodeAndKeepsTheToken()
    {
        using var portal = new PortalRig("CODE-1").Answer(200, """{"success":true,"token":"issued"}""");

        var token = await portal.Service.EnsureRegisteredAsync();
        // Only one answer is queued, so the second call must be answered from the store;
        // Assert.Single on the requests proves that.
        var again = await portal.Service.EnsureRegisteredAsync();

        Assert.Equal(("issued", "issued"), (token, again));
        var (request, body) = Assert.Single(portal.Requests);
        Assert.Equal((HttpMethod.Post, "/api/agent/register"), (request.Method, request.RequestUri!.AbsolutePath));
        // SN-1, Contoso and Book 14 are the hardware values the rig's collectors report, and the
        // body sends them as deviceIdentifier, manufacturer and model.
        Assert.Equal(("CODE-1", "SN-1", "Contoso", "Book 14"), (body.GetProperty("enrollmentCode").GetString(),
            body.GetProperty("deviceIdentifier").GetString(), body.GetProperty("manufacturer").GetString(), body.GetProperty("model").GetString()));
        var stored = await portal.Store.LoadAsync();
        // The installation id is a new GUID sent with the enrollment, and the stored id must be
        // that same one.
        Assert.Equal(("issued", body.GetProperty("installationId").GetString()), (stored?.AgentToken, stored?.InstallationId));
        Assert.True(Guid.TryParse(stored?.InstallationId, out _));
    }

    [Theory]
    [InlineData(" ", 200, "{}", typeof(InvalidOperationException), "SYVONIA_AGENT_ENROLLMENT_CODE is not configured.")]
    [InlineData("WRONG", 403, """{"success":false,"message":"Invalid code"}""", typeof(HttpRequestException),
        """HTTP 403: {"success":false,"message":"Invalid code"}""")]
    [InlineData("CODE-1", 200, """{"success":true}""", typeof(InvalidOperationException), "did not contain a valid token")]
    public async Task EnsureRegisteredAsync_FailsWithoutSavingAToken(
        string code, int status, string answer, Type expected, string message)
    {
        using var portal = new PortalRig(code).Answer(status, answer);

        var exception = await Assert.ThrowsAsync(expected, () => portal.Service.EnsureRegisteredAsync());

        Assert.Contains(message, exception.Message);
        // A blank code fails before the portal is called, so no request is made; the other rows
        // reach the portal once and still save nothing.
        Assert.Equal(string.IsNullOrWhiteSpace(code) ? 0 : 1, portal.Requests.Count);
        Assert.Null(await portal.Store.LoadAsync());
    }

    [Fact]
    public async Task PairingAsync_StartsWithoutSavingThenCompletesUnderTheCallersInstallationId()
    {
        using var portal = new PortalRig()
            .Answer(200, PairingStarted)
            .Answer(202, """{"status":"pending"}""")
            .Answer(200, """{"success":true,"status":"Completed","token":"paired"}""");

        var started = await portal.Service.StartPairingAsync();

        // DateTime equality ignores Kind, so this unspecified DateTime matches the UTC form of the
        // parsed expiry.
        Assert.Equal(("K7Q2", "http://127.0.0.1:5080/claim/K7Q2", "PC-01", new DateTime(2026, 12, 14, 20, 0, 0)),
            (started.PairingCode, started.ClaimUrl, started.ComputerName, started.ExpiresAt.ToUniversalTime()));
        Assert.Equal(started.InstallationId, portal.Requests[0].Body.GetProperty("installationId").GetString());
        // Starting a pairing saves nothing; the store gets the caller's installation id only when
        // completion returns a token.
        Assert.Null(await portal.Store.LoadAsync());

        var pending = await portal.Service.CompletePairingAsync(started.PairingCode, started.InstallationId);
        var completed = await portal.Service.CompletePairingAsync(started.PairingCode, started.InstallationId);

        Assert.Equal((false, "pending"), (pending.IsCompleted, pending.Status));
        Assert.Equal((true, "completed", "paired"), (completed.IsCompleted, completed.Status, completed.AgentToken));
        Assert.Equal("K7Q2", portal.Requests[2].Body.GetProperty("code").GetString());
        var stored = await portal.Store.LoadAsync();
        Assert.Equal((started.InstallationId, "paired"), (stored?.InstallationId, stored?.AgentToken));
    }

    [Theory]
    [InlineData("", "install-1", 200, "{}", typeof(ArgumentException))]
    [InlineData("K7Q2", " ", 200, "{}", typeof(ArgumentException))]
    [InlineData("K7Q2", "install-1", 200, """{"success":true,"status":"completed"}""", typeof(InvalidOperationException))]
    [InlineData("K7Q2", "install-1", 200, """{"success":true,"status":"pending","token":"t"}""", typeof(InvalidOperationException))]
    [InlineData("K7Q2", "install-1", 404, """{"success":false,"status":"expired"}""", typeof(HttpRequestException))]
    public async Task CompletePairingAsync_RefusesAnIncompleteAnswerOrMissingArguments(
        string code, string installationId, int status, string answer, Type expected)
    {
        using var portal = new PortalRig().Answer(status, answer);

        await Assert.ThrowsAsync(expected, () => portal.Service.CompletePairingAsync(code, installationId));

        Assert.Null(await portal.Store.LoadAsync());
    }

    [Fact]
    public async Task StartPairingAsync_WhileLinked_ThrowsAndAfterA401ReusesTheStoredInstallationId()
    {
        // Answers in order: 200 for the first call's status check, 401 for the second call's
        // status check, then the pairing start.
        using var portal = new PortalRig().Answer(200).Answer(401).Answer(200, PairingStarted);
        await portal.Link();

        await Assert.ThrowsAsync<InvalidOperationException>(() => portal.Service.StartPairingAsync());
        var started = await portal.Service.StartPairingAsync();

        // After the 401, the stored installation id is reused rather than replaced, and
        // Requests[2] is the pairing start sent with it.
        Assert.Equal("stored-install", started.InstallationId);
        Assert.Equal("stored-install", portal.Requests[2].Body.GetProperty("installationId").GetString());
    }

    [Theory]
    [InlineData(false, 200, false)]
    [InlineData(true, 200, true)]
    [InlineData(true, 401, false)]
    [InlineData(true, 500, true)]
    [InlineData(true, 0, true)]
    public async Task ValidateCurrentLinkAsync_IsFalseOnlyWithoutATokenOrOnA401(bool linked, int status, bool expected)
    {
        using var portal = status == 0 ? new PortalRig().Unreachable() : new PortalRig().Answer(status);
        if (linked)
        {
            await portal.Link();
        }

        Assert.Equal(expected, await portal.Service.ValidateCurrentLinkAsync());

        Assert.Equal(linked ? 1 : 0, portal.Requests.Count);
        if (linked)
        {
            var request = portal.Requests[0].Request;
            Assert.Equal(("/api/agent/status", "Bearer stored-token"),
                (request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString()));
        }
    }
}
