using System;

namespace Elsa.PasswordManager.Protocol
{
    /// <summary>
    /// One notification from the add-in, one per pipe connection. Its text is three lines, each
    /// ending in "\n": the version "1", the type's name and the path, for example
    /// "1\nPasswordRequired\n/home/me/Documents/report.docx\n".
    /// </summary>
    internal sealed class PasswordAgentNotification
    {
        private const string Version = "1";

        public PasswordAgentNotification(PasswordAgentNotificationType type, string path)
        {
            Type = type;
            Path = path;
        }

        public PasswordAgentNotificationType Type { get; }

        public string Path { get; }

        public static bool TryParse(string text, out PasswordAgentNotification notification)
        {
            notification = null;
            string[] lines = text.Split('\n');
            // The final "\n" leaves an empty fourth part; anything more or less is malformed.
            if (lines.Length != 4 ||
                lines[3].Length != 0 ||
                !string.Equals(lines[0], Version, StringComparison.Ordinal))
            {
                return false;
            }

            // Only a type's exact name parses, not its number.
            foreach (PasswordAgentNotificationType type in Enum.GetValues(typeof(PasswordAgentNotificationType)))
            {
                if (string.Equals(lines[1], type.ToString(), StringComparison.Ordinal))
                {
                    notification = new PasswordAgentNotification(type, lines[2]);
                    return true;
                }
            }

            return false;
        }
    }
}
