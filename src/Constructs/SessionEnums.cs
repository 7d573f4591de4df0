/*
 * Enumerations for agent sessions: the outcome of authentication and who performed it, why a
 * connection was refused, and what an agent reports after evaluating a condition.
 */
namespace BelveNex.Constructs.v11
{
    public enum AuthenticationResult
    {
        Failed = 0,
        Succeeded
    }

    public enum AuthenticatingAuthority
    {
        None = 0,
        Agent
    }

    public enum ConnectionRefusedReason
    {
        None = 0,
        UnrecognizedClient,
        FeatureNotLicensed,
        ExceedsLicencedAgentCount,
        AgentCapacity,
        AgentUpgradeRequired,
        NameRegistered,
        NoPermissionToRegisterAgentID,
        RegistrationFailed,
        ServerError
    }

    /// <summary>
    /// The result an agent reports for a condition (trigger) it evaluated.
    /// </summary>
    public enum ConditionalObjectRunResult
    {
        /// <summary>
        /// Error is 0, so a default or unset result reads as an error rather than as success.
        /// </summary>
        Error = 0,
        Succeeded,
        Skipped,
        Warning,
        NotCorrectConditionStatus
    }
}
