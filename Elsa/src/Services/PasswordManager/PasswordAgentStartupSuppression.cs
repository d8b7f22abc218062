/*
 * Per-executable marker files under LocalApplicationData\Elsa\PasswordAgent\StartupSuppression
 * tell the password agent not to run. Each executable path maps to its own ".disabled" and
 * ".updating" file through a hash of the normalised path. A disabled marker is a bare flag. An
 * update marker records an owner process id, its start time and a random nonce, and is taken as a
 * lease created with CreateNew, so only one acquirer wins. Readers count an update marker as
 * active while its owner still runs with the same start time. They delete it once the owner is
 * gone, and keep an unreadable or unverifiable marker for a recent-write safety window. Deletes
 * re-read the file first, so a marker replaced by a newer owner survives. The public overloads
 * supply the real data folder, clock and process lookup.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Elsa.Services.PasswordManager
{
    internal static class PasswordAgentStartupSuppression
    {
        /// <summary>
        /// This is how long after its last write an update marker still counts as active when its
        /// contents or its owner cannot be checked.
        /// </summary>
        internal static readonly TimeSpan RecentMarkerSafetyWindow = TimeSpan.FromMinutes(15);
        private const string MarkerDirectoryName = "StartupSuppression";
        /// <summary>
        /// This must be the first line of every update marker, or TryParse rejects the marker.
        /// </summary>
        private const string MarkerVersion = "1";
        private static readonly IPasswordAgentProcessIdentityProvider s_processIdentityProvider =
            new PasswordAgentProcessIdentityProvider();

        public static string GetDisabledMarkerPath(string executablePath)
        {
            return GetDisabledMarkerPath(executablePath, GetLocalApplicationDataPath());
        }

        public static string GetUpdateMarkerPath(string executablePath)
        {
            return GetUpdateMarkerPath(executablePath, GetLocalApplicationDataPath());
        }

        public static void CreateDisabledMarker(string executablePath)
        {
            CreateDisabledMarker(executablePath, GetLocalApplicationDataPath());
        }

        public static void ClearDisabledMarker(string executablePath)
        {
            ClearDisabledMarker(executablePath, GetLocalApplicationDataPath());
        }

        public static bool IsDisabled(string executablePath)
        {
            return IsDisabled(executablePath, GetLocalApplicationDataPath());
        }

        /// <summary>
        /// True when either marker applies. The update check can delete stale update markers as a
        /// side effect.
        /// </summary>
        public static bool IsSuppressed(string executablePath)
        {
            return IsDisabled(executablePath) ||
                GetActiveUpdateMarkerPath(executablePath) != null;
        }

        public static string GetActiveUpdateMarkerPath(string executablePath)
        {
            return GetActiveUpdateMarkerPath(
                executablePath,
                GetLocalApplicationDataPath(),
                s_processIdentityProvider,
                DateTime.UtcNow,
                RecentMarkerSafetyWindow);
        }

        /// <summary>
        /// Takes this process's own id and start time as the owner.
        /// </summary>
        public static PasswordAgentUpdateMarkerLease TryAcquireUpdateMarker(
            string executablePath)
        {
            var identity = s_processIdentityProvider.GetCurrentProcessIdentity();
            return TryAcquireUpdateMarker(
                executablePath,
                identity.ProcessId,
                identity.StartTimeUtcTicks);
        }

        public static PasswordAgentUpdateMarkerLease TryAcquireUpdateMarker(
            string executablePath,
            int ownerProcessId,
            long ownerStartTimeUtcTicks)
        {
            return TryAcquireUpdateMarker(
                executablePath,
                ownerProcessId,
                ownerStartTimeUtcTicks,
                GetLocalApplicationDataPath(),
                s_processIdentityProvider,
                DateTime.UtcNow,
                RecentMarkerSafetyWindow);
        }

        /// <summary>
        /// A null lease is ignored.
        /// </summary>
        public static void ReleaseUpdateMarker(PasswordAgentUpdateMarkerLease lease)
        {
            lease?.Dispose();
        }

        /// <summary>
        /// The handle is closed but the marker is left on disk. It then counts as active only while
        /// its recorded owner is alive, or by the safety-window rule.
        /// </summary>
        public static void TransferUpdateMarkerOwnershipToBatch(
            PasswordAgentUpdateMarkerLease lease)
        {
            lease?.TransferOwnershipToBatch();
        }

        /// <summary>
        /// These internal overloads take the data folder, and for update checks the process lookup,
        /// clock and window, as parameters. Both path builders throw ArgumentException for a blank
        /// executable path or data folder.
        /// </summary>
        internal static string GetDisabledMarkerPath(
            string executablePath,
            string localApplicationDataPath)
        {
            return Path.Combine(
                GetMarkerDirectoryPath(localApplicationDataPath),
                GetExecutablePathHash(executablePath) + ".disabled");
        }

        internal static string GetUpdateMarkerPath(
            string executablePath,
            string localApplicationDataPath)
        {
            return Path.Combine(
                GetMarkerDirectoryPath(localApplicationDataPath),
                GetExecutablePathHash(executablePath) + ".updating");
        }

        /// <summary>
        /// Creates the directory if needed. It then writes the version line, first truncating a
        /// file left from before. IsDisabled checks only that the file exists and never reads its
        /// content.
        /// </summary>
        internal static void CreateDisabledMarker(
            string executablePath,
            string localApplicationDataPath)
        {
            string markerPath = GetDisabledMarkerPath(executablePath, localApplicationDataPath);
            string markerDirectory = Path.GetDirectoryName(markerPath);
            Directory.CreateDirectory(markerDirectory);

            using (var stream = new FileStream(
                markerPath,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.Read))
            {
                stream.SetLength(0);
                byte[] content = Encoding.ASCII.GetBytes(MarkerVersion + Environment.NewLine);
                stream.Write(content, 0, content.Length);
                stream.Flush();
            }
        }

        internal static void ClearDisabledMarker(
            string executablePath,
            string localApplicationDataPath)
        {
            TryDeleteFile(GetDisabledMarkerPath(executablePath, localApplicationDataPath));
        }

        internal static bool IsDisabled(
            string executablePath,
            string localApplicationDataPath)
        {
            return File.Exists(GetDisabledMarkerPath(executablePath, localApplicationDataPath));
        }

        internal static bool IsSuppressed(
            string executablePath,
            string localApplicationDataPath,
            IPasswordAgentProcessIdentityProvider processIdentityProvider,
            DateTime utcNow,
            TimeSpan recentMarkerSafetyWindow)
        {
            return IsDisabled(executablePath, localApplicationDataPath) ||
                GetActiveUpdateMarkerPath(
                    executablePath,
                    localApplicationDataPath,
                    processIdentityProvider,
                    utcNow,
                    recentMarkerSafetyWindow) != null;
        }

        /// <summary>
        /// Returns the marker path while the marker counts as active, otherwise null. The cases are
        /// these. No file gives null. An unparseable file falls to the window rule. An owner found
        /// with a start time within one second means active. A different start time or a missing
        /// owner triggers a content-checked delete. Access failure falls to the window rule. Window
        /// example: a marker last written 10 minutes ago is kept, since 10 is at most 15; one
        /// written 20 minutes ago is deleted.
        /// </summary>
        internal static string GetActiveUpdateMarkerPath(
            string executablePath,
            string localApplicationDataPath,
            IPasswordAgentProcessIdentityProvider processIdentityProvider,
            DateTime utcNow,
            TimeSpan recentMarkerSafetyWindow)
        {
            string markerPath = GetUpdateMarkerPath(executablePath, localApplicationDataPath);
            if (!File.Exists(markerPath))
            {
                return null;
            }

            PasswordAgentUpdateMarker marker;
            if (!TryReadMarker(markerPath, out marker))
            {
                // Null as the expected value means the delete skips the content comparison.
                return KeepRecentOrDeleteStaleMarker(
                    markerPath,
                    null,
                    utcNow,
                    recentMarkerSafetyWindow)
                    ? markerPath
                    : null;
            }

            PasswordAgentProcessIdentityLookup lookup =
                processIdentityProvider.FindProcessIdentity(marker.ProcessId);
            if (lookup.Status == PasswordAgentProcessIdentityLookupStatus.Found)
            {
                // A matching start time proves this is the original owner and not a later process
                // that reused the id. Within a second matches: Mono works a start time out anew
                // at each look-up, and two look-ups differ by milliseconds.
                if (Math.Abs(lookup.StartTimeUtcTicks - marker.StartTimeUtcTicks) < TimeSpan.TicksPerSecond)
                {
                    return markerPath;
                }

                // The process id has been reused by another process, so the marker is stale. After
                // the delete the method still reports active if the file remains, for example when
                // a newer owner's marker has replaced it.
                TryDeleteMarker(markerPath, marker.SerializedValue);
                return File.Exists(markerPath) ? markerPath : null;
            }

            // An owner that has exited or does not exist leaves a stale marker; the handling
            // matches the reused-id case.
            if (lookup.Status == PasswordAgentProcessIdentityLookupStatus.NotFound)
            {
                TryDeleteMarker(markerPath, marker.SerializedValue);
                return File.Exists(markerPath) ? markerPath : null;
            }

            // The owner could not be checked, so only the marker's age decides.
            return KeepRecentOrDeleteStaleMarker(
                markerPath,
                marker.SerializedValue,
                utcNow,
                recentMarkerSafetyWindow)
                ? markerPath
                : null;
        }

        /// <summary>
        /// Non-positive owner values throw, because TryParse would reject such a marker and readers
        /// would treat it only by age. There are up to three attempts. Each attempt tries to create
        /// the file exclusively. If the file exists and still counts as active, it returns null at
        /// once; otherwise stale-marker cleanup has run and the loop tries again. On success the
        /// returned lease owns the open stream.
        /// </summary>
        internal static PasswordAgentUpdateMarkerLease TryAcquireUpdateMarker(
            string executablePath,
            int ownerProcessId,
            long ownerStartTimeUtcTicks,
            string localApplicationDataPath,
            IPasswordAgentProcessIdentityProvider processIdentityProvider,
            DateTime utcNow,
            TimeSpan recentMarkerSafetyWindow)
        {
            if (ownerProcessId <= 0)
            {
                throw new ArgumentOutOfRangeException("ownerProcessId");
            }

            if (ownerStartTimeUtcTicks <= 0)
            {
                throw new ArgumentOutOfRangeException("ownerStartTimeUtcTicks");
            }

            string markerPath = GetUpdateMarkerPath(executablePath, localApplicationDataPath);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath));

            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A fresh nonce on each attempt makes every marker's text unique, so a
                // content-checked delete removes only the exact marker it read.
                string nonce = Guid.NewGuid().ToString("N");
                PasswordAgentUpdateMarker marker = PasswordAgentUpdateMarker.Create(
                    ownerProcessId,
                    ownerStartTimeUtcTicks,
                    nonce);

                try
                {
                    // Read and Delete sharing lets readers parse the marker, and lets stale-marker
                    // cleanup delete it while the lease holds it; no other writer can open it.
                    var stream = new FileStream(
                        markerPath,
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.Read | FileShare.Delete);
                    try
                    {
                        byte[] content = Encoding.ASCII.GetBytes(marker.SerializedValue);
                        stream.Write(content, 0, content.Length);
                        stream.Flush();
                        return new PasswordAgentUpdateMarkerLease(
                            markerPath,
                            marker.ProcessId,
                            marker.StartTimeUtcTicks,
                            marker.SerializedValue,
                            stream);
                    }
                    catch
                    {
                        // A half-written marker would block later acquires for the whole safety
                        // window, so it is removed. It is deleted while this handle is still open,
                        // so the file at this path is the one created here, whatever it holds.
                        TryDeleteFile(markerPath);
                        stream.Dispose();
                        throw;
                    }
                }
                catch (IOException)
                {
                    // The IOException usually means the file already exists. A null result here
                    // means the marker was stale and is now gone, so the next attempt may succeed.
                    if (GetActiveUpdateMarkerPath(
                        executablePath,
                        localApplicationDataPath,
                        processIdentityProvider,
                        utcNow,
                        recentMarkerSafetyWindow) != null)
                    {
                        return null;
                    }
                }
            }

            // Three attempts have passed without creating a marker or finding an active one.
            return null;
        }

        private static string GetLocalApplicationDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Throws for a blank data folder rather than building a relative path.
        /// </summary>
        private static string GetMarkerDirectoryPath(string localApplicationDataPath)
        {
            if (string.IsNullOrWhiteSpace(localApplicationDataPath))
            {
                throw new ArgumentException("Local application data path is required.", "localApplicationDataPath");
            }

            return Path.Combine(
                localApplicationDataPath,
                "Elsa",
                "PasswordAgent",
                MarkerDirectoryName);
        }

        /// <summary>
        /// Upper-casing the full path makes paths that differ only in case share a marker. For
        /// example, "C:\Apps\Agent.exe" and "c:\apps\AGENT.EXE" give the same name. The SHA-256 is
        /// written as 64 lowercase hex characters.
        /// </summary>
        private static string GetExecutablePathHash(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new ArgumentException("Executable path is required.", "executablePath");
            }

            string normalizedPath = Path.GetFullPath(executablePath).ToUpperInvariant();
            byte[] content = Encoding.UTF8.GetBytes(normalizedPath);
            byte[] hash;
            using (var sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(content);
            }

            var builder = new StringBuilder(hash.Length * 2);
            for (int index = 0; index < hash.Length; index++)
            {
                builder.Append(hash[index].ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns false when the file cannot be opened or read, and when its text does not parse;
        /// the caller then falls back to the window rule.
        /// </summary>
        private static bool TryReadMarker(
            string markerPath,
            out PasswordAgentUpdateMarker marker)
        {
            marker = default(PasswordAgentUpdateMarker);
            try
            {
                // ReadWrite and Delete sharing lets the read succeed while a lease still holds the
                // file open for writing.
                using (var stream = new FileStream(
                    markerPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.ASCII, false))
                {
                    return PasswordAgentUpdateMarker.TryParse(reader.ReadToEnd(), out marker);
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true, meaning keep the marker and treat it as active, when it was written within
        /// the window or its write time cannot be read. Otherwise it attempts the delete and
        /// reports whether the file still exists.
        /// </summary>
        private static bool KeepRecentOrDeleteStaleMarker(
            string markerPath,
            string expectedSerializedValue,
            DateTime utcNow,
            TimeSpan recentMarkerSafetyWindow)
        {
            try
            {
                DateTime lastWriteUtc = File.GetLastWriteTimeUtc(markerPath);
                if (utcNow - lastWriteUtc <= recentMarkerSafetyWindow)
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }

            TryDeleteMarker(markerPath, expectedSerializedValue);
            return File.Exists(markerPath);
        }

        /// <summary>
        /// Every I/O and access error is swallowed, leaving the file in place.
        /// </summary>
        private static void TryDeleteMarker(
            string markerPath,
            string expectedSerializedValue)
        {
            try
            {
                // Without an expected value, sharing only Delete makes the open fail while any
                // other handle has the file open for reading or writing. A lease or half-written
                // marker is therefore never removed on this path.
                FileShare share = expectedSerializedValue == null
                    ? FileShare.Delete
                    : FileShare.ReadWrite | FileShare.Delete;
                using (var stream = new FileStream(
                    markerPath,
                    FileMode.Open,
                    FileAccess.Read,
                    share))
                {
                    if (expectedSerializedValue != null)
                    {
                        // The stream stays open through the delete, so the file whose content was
                        // compared is the one deleted.
                        using (var reader = new StreamReader(
                            stream,
                            Encoding.ASCII,
                            false,
                            1024,
                            true))
                        {
                            if (!string.Equals(
                                reader.ReadToEnd(),
                                expectedSerializedValue,
                                StringComparison.Ordinal))
                            {
                                return;
                            }
                        }
                    }

                    // Reached only when the content matched or no comparison was asked for.
                    File.Delete(markerPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A missing file, or one that cannot be deleted, is ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// An update marker's parsed or newly created contents. SerializedValue is the exact text,
        /// which content-checked deletes compare by ordinal equality.
        /// </summary>
        private readonly struct PasswordAgentUpdateMarker
        {
            private PasswordAgentUpdateMarker(
                int processId,
                long startTimeUtcTicks,
                string serializedValue)
            {
                ProcessId = processId;
                StartTimeUtcTicks = startTimeUtcTicks;
                SerializedValue = serializedValue;
            }

            public int ProcessId { get; }

            public long StartTimeUtcTicks { get; }

            public string SerializedValue { get; }

            public static PasswordAgentUpdateMarker Create(
                int processId,
                long startTimeUtcTicks,
                string nonce)
            {
                // Example: process id 4321 with a 32-hex-digit nonce gives
                // "1\n4321\n<ticks>\n<nonce>\n". The trailing newline makes Split return a fifth,
                // empty element, which is why TryParse requires at least five.
                string serializedValue =
                    MarkerVersion + "\n" +
                    processId.ToString(CultureInfo.InvariantCulture) + "\n" +
                    startTimeUtcTicks.ToString(CultureInfo.InvariantCulture) + "\n" +
                    nonce + "\n";
                return new PasswordAgentUpdateMarker(
                    processId,
                    startTimeUtcTicks,
                    serializedValue);
            }

            public static bool TryParse(
                string serializedValue,
                out PasswordAgentUpdateMarker marker)
            {
                marker = default(PasswordAgentUpdateMarker);
                // Carriage returns are stripped, so a copy saved with CRLF line endings still
                // parses.
                string[] lines = serializedValue.Replace("\r", string.Empty).Split('\n');
                if (lines.Length < 5 ||
                    !string.Equals(lines[0], MarkerVersion, StringComparison.Ordinal))
                {
                    return false;
                }

                int processId;
                long startTimeUtcTicks;
                Guid nonce;
                // NumberStyles.None rejects signs, spaces and separators. Both numbers must be
                // positive, and the nonce must be exactly 32 hex digits.
                if (!int.TryParse(
                    lines[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out processId) ||
                    processId <= 0 ||
                    !long.TryParse(
                        lines[2],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out startTimeUtcTicks) ||
                    startTimeUtcTicks <= 0 ||
                    !Guid.TryParseExact(lines[3], "N", out nonce))
                {
                    return false;
                }

                marker = new PasswordAgentUpdateMarker(
                    processId,
                    startTimeUtcTicks,
                    serializedValue);
                return true;
            }
        }

        /// <summary>
        /// Looks up real processes through System.Diagnostics. Both methods convert the local start
        /// time to UTC ticks, so the values match those stored in markers.
        /// </summary>
        private sealed class PasswordAgentProcessIdentityProvider
            : IPasswordAgentProcessIdentityProvider
        {
            public PasswordAgentProcessIdentity GetCurrentProcessIdentity()
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    return new PasswordAgentProcessIdentity(
                        process.Id,
                        process.StartTime.ToUniversalTime().Ticks);
                }
            }

            /// <summary>
            /// An exited process, an unknown id (ArgumentException) or InvalidOperationException
            /// gives NotFound. Any other failure, such as being denied the start time, gives
            /// AccessFailed, and callers then fall back to the window rule.
            /// </summary>
            public PasswordAgentProcessIdentityLookup FindProcessIdentity(int processId)
            {
                try
                {
                    using (Process process = Process.GetProcessById(processId))
                    {
                        if (process.HasExited)
                        {
                            return PasswordAgentProcessIdentityLookup.NotFound();
                        }

                        return PasswordAgentProcessIdentityLookup.Found(
                            process.StartTime.ToUniversalTime().Ticks);
                    }
                }
                catch (ArgumentException)
                {
                    return PasswordAgentProcessIdentityLookup.NotFound();
                }
                catch (InvalidOperationException)
                {
                    return PasswordAgentProcessIdentityLookup.NotFound();
                }
                catch (Exception)
                {
                    return PasswordAgentProcessIdentityLookup.AccessFailed();
                }
            }
        }
    }

    /// <summary>
    /// Owns the write handle opened when the marker was created. Because of the
    /// Interlocked.Exchange, only the first call to Dispose or TransferOwnershipToBatch acts, and
    /// every later call does nothing.
    /// </summary>
    internal sealed class PasswordAgentUpdateMarkerLease : IDisposable
    {
        private FileStream _stream;

        internal PasswordAgentUpdateMarkerLease(
            string markerPath,
            int ownerProcessId,
            long ownerStartTimeUtcTicks,
            string serializedValue,
            FileStream stream)
        {
            MarkerPath = markerPath;
            OwnerProcessId = ownerProcessId;
            OwnerStartTimeUtcTicks = ownerStartTimeUtcTicks;
            SerializedValue = serializedValue;
            _stream = stream;
        }

        public string MarkerPath { get; }

        public int OwnerProcessId { get; }

        public long OwnerStartTimeUtcTicks { get; }

        internal string SerializedValue { get; }

        public void Dispose()
        {
            FileStream stream = Interlocked.Exchange(ref _stream, null);
            if (stream == null)
            {
                return;
            }

            // The lease's own handle is closed before reopening with read and delete sharing,
            // which still shuts out any writer. Otherwise the reopen would conflict with this
            // lease's own write handle. Sharing read lets a concurrent suppression check go on.
            stream.Dispose();
            try
            {
                using (var checkStream = new FileStream(
                    MarkerPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                using (var reader = new StreamReader(
                    checkStream,
                    Encoding.ASCII,
                    false,
                    1024,
                    true))
                {
                    // A content mismatch means another owner's marker now sits at this path, so it
                    // is left alone.
                    if (string.Equals(reader.ReadToEnd(), SerializedValue, StringComparison.Ordinal))
                    {
                        File.Delete(MarkerPath);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Closes the handle without deleting the marker; a later Dispose then does nothing.
        /// </summary>
        public void TransferOwnershipToBatch()
        {
            FileStream stream = Interlocked.Exchange(ref _stream, null);
            stream?.Dispose();
        }
    }

    internal readonly struct PasswordAgentProcessIdentity
    {
        public PasswordAgentProcessIdentity(int processId, long startTimeUtcTicks)
        {
            ProcessId = processId;
            StartTimeUtcTicks = startTimeUtcTicks;
        }

        public int ProcessId { get; }

        public long StartTimeUtcTicks { get; }
    }

    /// <summary>
    /// A look-up result. StartTimeUtcTicks is set only for Found; NotFound and AccessFailed carry
    /// 0.
    /// </summary>
    internal readonly struct PasswordAgentProcessIdentityLookup
    {
        private PasswordAgentProcessIdentityLookup(
            PasswordAgentProcessIdentityLookupStatus status,
            long startTimeUtcTicks)
        {
            Status = status;
            StartTimeUtcTicks = startTimeUtcTicks;
        }

        public PasswordAgentProcessIdentityLookupStatus Status { get; }

        public long StartTimeUtcTicks { get; }

        public static PasswordAgentProcessIdentityLookup Found(long startTimeUtcTicks)
        {
            return new PasswordAgentProcessIdentityLookup(
                PasswordAgentProcessIdentityLookupStatus.Found,
                startTimeUtcTicks);
        }

        public static PasswordAgentProcessIdentityLookup NotFound()
        {
            return new PasswordAgentProcessIdentityLookup(
                PasswordAgentProcessIdentityLookupStatus.NotFound,
                0);
        }

        public static PasswordAgentProcessIdentityLookup AccessFailed()
        {
            return new PasswordAgentProcessIdentityLookup(
                PasswordAgentProcessIdentityLookupStatus.AccessFailed,
                0);
        }
    }
}
