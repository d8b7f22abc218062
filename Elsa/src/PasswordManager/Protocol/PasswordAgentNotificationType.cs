/*
 * Notification kinds; TryParse matches these names exactly, so renaming changes the wire text.
 */
namespace Elsa.PasswordManager.Protocol
{
    internal enum PasswordAgentNotificationType
    {
        PasswordRequired,
        ShutdownForUpdate,
    }
}
