/*
 * Tests AgentRegistrationStore and the registration.dat file under the folder TestEnvironment
 * provides. It covers a save, load and clear round trip, refusal of a state without a token, and
 * failure on a damaged file.
 */
using System.Security.Cryptography;
using System.Text;
using Syvonia.Agent.Core.Registration;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class AgentRegistrationStoreTests
{
    private static readonly AgentRegistrationState State = new()
    {
        InstallationId = "install-1",
        AgentToken = "secret-token-123",
        RegisteredAtUtc = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc),
        UpdatedAtUtc = new DateTime(2026, 12, 2, 8, 0, 0, DateTimeKind.Utc)
    };

    private static string FilePath(TestEnvironment environment) =>
        Path.Combine(environment.Folder, "Syvonia", "Agent", "registration.dat");

    [Fact]
    public async Task SaveLoadClear_KeepsTheStateProtectedUntilCleared()
    {
        using var environment = new TestEnvironment();
        var store = new AgentRegistrationStore();

        await store.SaveAsync(State);
        var loaded = await store.LoadAsync();

        Assert.Equal((State.InstallationId, State.AgentToken, State.RegisteredAtUtc, State.UpdatedAtUtc),
            (loaded?.InstallationId, loaded?.AgentToken, loaded?.RegisteredAtUtc, loaded?.UpdatedAtUtc));
        // The token must not appear in the raw bytes, so the file holds protected data rather than
        // plain text.
        Assert.DoesNotContain(State.AgentToken, Encoding.UTF8.GetString(await File.ReadAllBytesAsync(FilePath(environment))));

        await store.ClearAsync();

        // After clearing, the file is gone and loading gives null rather than throwing.
        Assert.False(File.Exists(FilePath(environment)));
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task SaveAsync_WithEmptyToken_Throws()
    {
        using var environment = new TestEnvironment();

        // AgentToken is left at its default here, which SaveAsync must refuse.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            new AgentRegistrationStore().SaveAsync(new AgentRegistrationState { InstallationId = "install-1" }));
    }

    [Fact]
    public async Task LoadAsync_WithDamagedFile_ThrowsCryptographicException()
    {
        using var environment = new TestEnvironment();
        var store = new AgentRegistrationStore();
        await store.SaveAsync(State);
        var bytes = await File.ReadAllBytesAsync(FilePath(environment));
        // Flipping every bit of the last byte damages the protected data, so loading must throw
        // instead of returning a state.
        bytes[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(FilePath(environment), bytes);

        await Assert.ThrowsAnyAsync<CryptographicException>(() => store.LoadAsync());
    }
}
