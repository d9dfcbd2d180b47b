/*
 * Declares the agent's registration contract: ensure registration and get back a string, check the
 * current link, and a two-step pairing whose start and completion results are types nested in
 * AgentRegistrationService.
 */
namespace Syvonia.Agent.Core.Abstractions;

public interface IAgentRegistrationService
{
    Task<string> EnsureRegisteredAsync(CancellationToken cancellationToken = default);
    Task<bool> ValidateCurrentLinkAsync(CancellationToken cancellationToken = default);
    Task<Registration.AgentRegistrationService.AgentPairingStartResult> StartPairingAsync(CancellationToken cancellationToken = default);
    Task<Registration.AgentRegistrationService.AgentPairingCompleteResult> CompletePairingAsync(string pairingCode, string installationId, CancellationToken cancellationToken = default);}
