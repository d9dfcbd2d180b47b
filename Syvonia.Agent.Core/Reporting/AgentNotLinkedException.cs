namespace Syvonia.Agent.Core.Reporting;

/// <summary>
/// Represents an upload attempt that cannot continue because this device has
/// not yet been linked to a Syvonia account.
/// </summary>
public sealed class AgentNotLinkedException : InvalidOperationException
{
    /// <summary>
    /// Creates a new non-linked registration exception.
    /// </summary>
    /// <param name="message">A user-safe explanation of the state.</param>
    public AgentNotLinkedException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Creates a new non-linked registration exception with an inner exception.
    /// </summary>
    /// <param name="message">A user-safe explanation of the state.</param>
    /// <param name="innerException">The original registration exception.</param>
    public AgentNotLinkedException(
        string message,
        Exception innerException)
        : base(message, innerException)
    {
    }
}
