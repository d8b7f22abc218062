/*
 * Handles password requests on the UI thread: the prompt is shown with any password stored for the
 * document, and a confirmed answer is saved. Start loads the store before notifications are
 * handled; a failed load is only logged. After Dispose, queued notifications do nothing.
 */
using System;
using Elsa.Authentication.Storage;
using Elsa.PasswordAgent;
using Elsa.PasswordAgent.UI;
using Elsa.PasswordManager.Protocol;

namespace Elsa.Services.PasswordManager
{
    /// <summary>
    /// Answers the add-in's password requests: prompts for the document's password and keeps
    /// what the user confirms in the password store.
    /// </summary>
    internal sealed class PasswordAgentService : IDisposable
    {
        private readonly PasswordPromptService _promptService;
        private readonly DpapiPasswordStore _store;
        private bool _disposed;

        public PasswordAgentService(DpapiPasswordStore store, PasswordPromptService promptService)
        {
            _store = store;
            _promptService = promptService;
        }

        public void Start()
        {
            try
            {
                // Load clears the store first, so a failure leaves it empty rather than half read.
                _store.Load();
            }
            catch (Exception ex)
            {
                PasswordAgentLog.Error("Password store could not be read; the agent goes on with an empty store.", ex);
            }
        }

        public void HandleNotification(PasswordAgentNotification notification)
        {
            // Only password requests are answered here; a shutdown-for-update notification does
            // nothing.
            if (_disposed || notification.Type != PasswordAgentNotificationType.PasswordRequired)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(notification.Path))
            {
                PasswordAgentLog.Warn("Password request without a document path was ignored.");
                return;
            }

            // The stored password fills the box only when the candidate prompt is on; the modal
            // dialog blocks the UI thread until answered.
            string password = _promptService.PromptForPassword(
                notification.Path,
                _store.GetPassword(notification.Path));
            if (password == null)
            {
                PasswordAgentLog.Info("Password prompt was cancelled.");
                return;
            }

            // Saving replaces any entry for the same full path, makes it the newest and rewrites
            // the whole file.
            _store.SavePassword(notification.Path, password);
            PasswordAgentLog.Info("Password saved for a document.");
        }

        /// <summary>
        /// Notifications still queued for the UI thread are ignored afterwards.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
