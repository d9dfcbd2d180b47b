/*
 * Keeps the agent's registration state in one file under the current user's local application data
 * folder, encrypted with Windows DPAPI for that user. SaveAsync checks the state, serializes it to
 * camel-case JSON, encrypts it and writes it through a temporary file. LoadAsync reverses these
 * steps and treats a missing, empty or incomplete file as no registration. ClearAsync deletes the
 * file and any leftover temporary file, and the plaintext buffers are zeroed once they have been
 * encrypted or parsed.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Registration;

[SupportedOSPlatform("windows")]
public sealed class AgentRegistrationStore : IAgentRegistrationStore
{
    /// <summary>
    /// Shared by save and load, so property names are matched in camel case in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Passed as extra entropy to both Protect and Unprotect. Data protected with one value cannot
    /// be unprotected with another, so changing it makes existing files unreadable.
    /// </summary>
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("Syvonia.Agent.Registration.v1");

    public async Task<AgentRegistrationState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var filePath = GetRegistrationFilePath();
        if (!File.Exists(filePath))
        {
            return null;
        }

        var encryptedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        if (encryptedBytes.Length == 0)
        {
            return null;
        }

        // CurrentUser scope means only the same Windows user account can decrypt the file.
        // Exceptions from Unprotect are not caught and reach the caller.
        var plainBytes = ProtectedData.Unprotect(
            encryptedBytes,
            OptionalEntropy,
            DataProtectionScope.CurrentUser);

        try
        {
            var state = JsonSerializer.Deserialize<AgentRegistrationState>(plainBytes, SerializerOptions);
            // A state without an installation ID or a token is reported as null, the same as
            // having no file, so callers see only complete registrations.
            if (state is null ||
                string.IsNullOrWhiteSpace(state.InstallationId) ||
                string.IsNullOrWhiteSpace(state.AgentToken))
            {
                return null;
            }

            return state;
        }
        finally
        {
            // Clears the decrypted JSON bytes whether or not parsing succeeded.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    public async Task SaveAsync(AgentRegistrationState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(state.InstallationId))
        {
            throw new ArgumentException("InstallationId cannot be empty.", nameof(state));
        }

        if (string.IsNullOrWhiteSpace(state.AgentToken))
        {
            throw new ArgumentException("AgentToken cannot be empty.", nameof(state));
        }

        var filePath = GetRegistrationFilePath();
        // Creates the whole folder chain on the first save; a folder that already exists is not an
        // error.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)
                                  ?? throw new InvalidOperationException("Registration directory could not be resolved."));

        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(state, SerializerOptions);
        byte[] encryptedBytes;

        try
        {
            encryptedBytes = ProtectedData.Protect(
                plainBytes,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }

        // The data is written to a side file and then moved over the target, so an interrupted
        // write leaves the previous registration file intact.
        var temporaryFilePath = filePath + ".tmp";
        await File.WriteAllBytesAsync(temporaryFilePath, encryptedBytes, cancellationToken);
        File.Move(temporaryFilePath, filePath, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var filePath = GetRegistrationFilePath();
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        var temporaryFilePath = filePath + ".tmp";
        // A temporary file left behind by an interrupted save is removed as well.
        if (File.Exists(temporaryFilePath))
        {
            File.Delete(temporaryFilePath);
        }

        return Task.CompletedTask;
    }

    private static string GetRegistrationFilePath()
    {
        var localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localApplicationDataPath, "Syvonia", "Agent", "registration.dat");
    }
}
