namespace Elsa.Services.PasswordManager
{
    /// <summary>
    /// AccessFailed means the process could not be checked, which is not the same as its being
    /// gone.
    /// </summary>
    internal enum PasswordAgentProcessIdentityLookupStatus
    {
        Found,
        NotFound,
        AccessFailed,
    }
}
