/*
 * Tests the add-in's side of startup suppression: the disabled marker and the update marker kept
 * per executable path. Each test uses its own temporary local app data folder and a Processes fake
 * that returns whatever lookup result the test has set. The clock and RecentMarkerSafetyWindow are
 * passed in explicitly, so marker staleness is decided by the test. Acquire and ActiveMarker wrap
 * the internal overloads so the cases read as owner process states and times.
 */
using System;
using System.IO;
using Elsa.Services.PasswordManager;
using Xunit;

namespace Elsa.PasswordAgent.Tests
{
    /// <summary>
    /// The add-in's side of startup suppression, through the internal overloads with a folder and
    /// process look-ups of the test's own.
    /// </summary>
    public sealed class StartupSuppressionTests : IDisposable
    {
        private const string Exe = "/opt/elsa/Elsa.PasswordAgent.exe";
        private static readonly TimeSpan Window = PasswordAgentStartupSuppression.RecentMarkerSafetyWindow;
        private readonly string _localAppData = Path.Combine(Path.GetTempPath(), "elsa-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Its GetCurrentProcessIdentity throws, which shows that the overloads taking an explicit
        /// process id and start ticks never ask for the current process.
        /// </summary>
        private readonly Processes _processes = new Processes();

        public void Dispose()
        {
            Directory.Delete(_localAppData, recursive: true);
        }

        [Fact]
        public void DisabledMarker_IsCreatedAndCleared_ForTheSameExecutableHoweverSpelled()
        {
            PasswordAgentStartupSuppression.CreateDisabledMarker(Exe, _localAppData);
            // Creating the marker twice is accepted.
            PasswordAgentStartupSuppression.CreateDisabledMarker(Exe, _localAppData);

            // A spelling with different case and a ".." segment still counts as the same
            // executable.
            Assert.True(PasswordAgentStartupSuppression.IsSuppressed("/OPT/elsa/../ELSA/Elsa.PasswordAgent.exe", _localAppData, _processes, DateTime.UtcNow, Window));

            PasswordAgentStartupSuppression.ClearDisabledMarker(Exe, _localAppData);

            Assert.False(PasswordAgentStartupSuppression.IsDisabled(Exe, _localAppData));
        }

        [Fact]
        public void UpdateMarker_IsHeldByOneOwner_ReleasedOrHandedOver()
        {
            _processes.Lookup = PasswordAgentProcessIdentityLookup.Found(100);
            PasswordAgentUpdateMarkerLease lease = Acquire(42, 100);

            // Another process (43, started at 200) gets null while owner 42, whose start ticks of
            // 100 match the lookup, is still alive.
            Assert.Null(Acquire(43, 200));
            Assert.Equal(lease.MarkerPath, ActiveMarker(DateTime.UtcNow));

            PasswordAgentStartupSuppression.ReleaseUpdateMarker(lease);
            Assert.False(File.Exists(lease.MarkerPath));

            lease = Acquire(42, 100);
            // After ownership is handed to the batch, the marker stays active although the lease
            // is no longer released here.
            PasswordAgentStartupSuppression.TransferUpdateMarkerOwnershipToBatch(lease);
            Assert.Equal(lease.MarkerPath, ActiveMarker(DateTime.UtcNow));
        }

        /// <summary>
        /// The columns are the owner's state, whether now is moved an hour ahead, and whether the
        /// marker must survive.
        /// </summary>
        [Theory]
        [InlineData("alive", false, true)]
        [InlineData("id reused", false, false)]
        [InlineData("gone", false, false)]
        [InlineData("unknown", false, true)]
        [InlineData("unknown", true, false)]
        [InlineData("malformed", false, true)]
        [InlineData("malformed", true, false)]
        public void StaleUpdateMarkers_AreClearedAndLiveOnesKept(string owner, bool old, bool kept)
        {
            string markerPath = PasswordAgentStartupSuppression.GetUpdateMarkerPath(Exe, _localAppData);
            if (owner == "malformed")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
                File.WriteAllText(markerPath, "1\nnot a marker\n");
            }
            else
            {
                _processes.Lookup = PasswordAgentProcessIdentityLookup.Found(100);
                // The handover leaves the marker file on disk for the staleness check below.
                PasswordAgentStartupSuppression.TransferUpdateMarkerOwnershipToBatch(Acquire(42, 100));
            }

            // "id reused" finds process 100 with different start ticks, so it counts as another
            // process. An unknown or malformed owner is kept while recent and cleared an hour
            // later.
            _processes.Lookup =
                owner == "alive" ? PasswordAgentProcessIdentityLookup.Found(100) :
                owner == "id reused" ? PasswordAgentProcessIdentityLookup.Found(100 + TimeSpan.TicksPerHour) :
                owner == "gone" ? PasswordAgentProcessIdentityLookup.NotFound() :
                PasswordAgentProcessIdentityLookup.AccessFailed();

            string active = ActiveMarker(DateTime.UtcNow + (old ? TimeSpan.FromHours(1) : TimeSpan.Zero));

            Assert.Equal(kept, active != null);
            // The file's existence shows that looking up the active marker also deletes a stale
            // one.
            Assert.Equal(kept, File.Exists(markerPath));
        }

        private PasswordAgentUpdateMarkerLease Acquire(int processId, long startTicks)
        {
            return PasswordAgentStartupSuppression.TryAcquireUpdateMarker(Exe, processId, startTicks, _localAppData, _processes, DateTime.UtcNow, Window);
        }

        private string ActiveMarker(DateTime utcNow)
        {
            return PasswordAgentStartupSuppression.GetActiveUpdateMarkerPath(Exe, _localAppData, _processes, utcNow, Window);
        }

        private sealed class Processes : IPasswordAgentProcessIdentityProvider
        {
            public PasswordAgentProcessIdentityLookup Lookup { get; set; }

            public PasswordAgentProcessIdentity GetCurrentProcessIdentity()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Every id gets the same answer, so a test decides what the owner's process looks
            /// like.
            /// </summary>
            public PasswordAgentProcessIdentityLookup FindProcessIdentity(int processId)
            {
                return Lookup;
            }
        }
    }
}
