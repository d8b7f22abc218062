namespace Elsa.Services.PasswordManager
{
    /// <summary>
    /// Tells which process owns an update marker: the current process's identity, and whether a
    /// process id still names a live process, with its start time.
    /// </summary>
    internal interface IPasswordAgentProcessIdentityProvider
    {
        PasswordAgentProcessIdentity GetCurrentProcessIdentity();

        PasswordAgentProcessIdentityLookup FindProcessIdentity(int processId);
    }
}
