using System.Collections.Generic;

namespace Elsa.PasswordAgent
{
    /// <summary>
    /// The agent's command-line switches: --pipe-name NAME, --product-name NAME,
    /// --candidate-prompt and --dev-mode. Anything else is left to others, such as the restart
    /// watcher's arguments.
    /// </summary>
    internal sealed class AgentOptions
    {
        public string PipeName { get; private set; } = "Elsa.PasswordAgent";

        public string ProductName { get; private set; } = "Elsa";

        public bool CandidatePromptEnabled { get; private set; }

        public bool IsDevMode { get; private set; }

        public static AgentOptions Parse(IList<string> args)
        {
            var options = new AgentOptions();
            for (int index = 0; index < args.Count; index++)
            {
                bool hasValue = index + 1 < args.Count;
                switch (args[index])
                {
                    case "--pipe-name" when hasValue:
                        options.PipeName = args[++index];
                        break;
                    case "--product-name" when hasValue:
                        options.ProductName = args[++index];
                        break;
                    case "--candidate-prompt":
                        options.CandidatePromptEnabled = true;
                        break;
                    case "--dev-mode":
                        options.IsDevMode = true;
                        break;
                }
            }

            return options;
        }

        /// <summary>
        /// The same options as a command line, so the restart watcher starts the agent as it was.
        /// </summary>
        public string ToCommandLine()
        {
            return "--pipe-name \"" + PipeName + "\" --product-name \"" + ProductName + "\"" +
                (CandidatePromptEnabled ? " --candidate-prompt" : string.Empty) +
                (IsDevMode ? " --dev-mode" : string.Empty);
        }
    }
}
