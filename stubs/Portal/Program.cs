// Stand-in for the support portal: the portal's side of each agent call, kept in memory, so a
// restart forgets every token. It accepts the enrollment code given in PORTAL_ENROLLMENT_CODE, and
// GET /claim/{code} stands in for the person who claims a paired device in the portal.
// Start: PORTAL_ENROLLMENT_CODE=... dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var enrollmentCode = Environment.GetEnvironmentVariable("PORTAL_ENROLLMENT_CODE");
var tokens = new ConcurrentDictionary<string, string>();
var pairings = new ConcurrentDictionary<string, Pairing>();

string IssueToken(string installationId)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = installationId;
    return token;
}

bool IsIssued(HttpRequest request)
{
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(authorization["Bearer ".Length..]);
}

Pairing? OpenPairing(string code)
{
    return pairings.TryGetValue(code, out var pairing) && pairing.ExpiresAt > DateTime.UtcNow ? pairing : null;
}

app.MapPost("/api/agent/register", (DeviceRequest device) =>
    !string.IsNullOrEmpty(enrollmentCode) && device.EnrollmentCode == enrollmentCode
        ? Results.Ok(new { success = true, token = IssueToken(device.InstallationId) })
        : Results.Json(new { success = false, message = "The enrollment code is not valid." }, statusCode: 403));

app.MapGet("/api/agent/status", (HttpRequest request) =>
    IsIssued(request) ? Results.Ok(new { success = true }) : Results.Unauthorized());

app.MapPost("/api/agent/pairing/start", (HttpRequest request, DeviceRequest device) =>
{
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    var pairing = pairings[code] = new Pairing(device.InstallationId, device.ComputerName, DateTime.UtcNow.AddMinutes(10));
    return Results.Ok(new
    {
        success = true,
        pairing = new
        {
            code,
            claimUrl = $"{request.Scheme}://{request.Host}/claim/{code}",
            computerName = pairing.ComputerName,
            expiresAt = pairing.ExpiresAt
        }
    });
});

app.MapGet("/claim/{code}", (string code) =>
{
    if (OpenPairing(code) is not { } pairing)
    {
        return Results.NotFound("This pairing code is unknown or has expired.");
    }

    pairing.Token ??= IssueToken(pairing.InstallationId);
    return Results.Text($"{pairing.ComputerName} is claimed; the agent finishes linking at its next check.");
});

app.MapPost("/api/agent/pairing/complete", (PairingCompleteRequest request) =>
{
    if (OpenPairing(request.Code) is not { } pairing)
    {
        return Results.Json(new { success = false, status = "expired" }, statusCode: 404);
    }

    if (pairing.Token is null)
    {
        return Results.Json(new { status = "pending" }, statusCode: 202);
    }

    pairings.TryRemove(request.Code, out _);
    return Results.Ok(new { success = true, status = "completed", token = pairing.Token });
});

app.MapPost("/api/agent/reports", (HttpRequest request, JsonElement report) =>
{
    if (!IsIssued(request))
    {
        return Results.Unauthorized();
    }

    Console.WriteLine(
        $"Report {report.GetProperty("reportId")} from {report.GetProperty("computerName")}: " +
        $"overall score {report.GetProperty("healthScore").GetProperty("overallScore")}");
    return Results.Ok(new { success = true });
});

app.Run();

internal sealed record DeviceRequest(string InstallationId, string ComputerName, string EnrollmentCode = "");

internal sealed record PairingCompleteRequest(string Code);

internal sealed class Pairing(string installationId, string computerName, DateTime expiresAt)
{
    public string InstallationId { get; } = installationId;

    public string ComputerName { get; } = computerName;

    public DateTime ExpiresAt { get; } = expiresAt;

    public string? Token { get; set; }
}
