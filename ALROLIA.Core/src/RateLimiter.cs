/*
 * Tracks failed password attempts both per source string and across all sources, and answers
 * whether a new attempt must be refused. Callers check IsLocked before an attempt, then report the
 * outcome through RegisterFailure or RegisterSuccess, and RemainingAttempts gives the smaller of
 * the two budgets left. Each per-source record is guarded by locking the record object itself, and
 * the shared global record by locking _global. State is read from a JSON file at construction and
 * rewritten after every failure or success.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace ALROLIA.Core
{
    /// <summary>
    /// Brute-force protection for connection passwords. Counts failed attempts per source and
    /// globally; once the limit is hit, attempts are refused for a cooling-off period.
    ///
    /// The attempt counters persist, so restarting the app or the service does not reset an
    /// attacker's count or lift an active lockout.
    /// </summary>
    public class RateLimiter
    {
        /// <summary>
        /// Per-source limit: the count is checked with &gt;= right after it is incremented, so the
        /// fifth failure inside one window sets the lockout.
        /// </summary>
        private const int MAX_ATTEMPTS = 5;
        private const int LOCKOUT_MINUTES = 30;
        /// <summary>
        /// The window is fixed, not sliding. It is measured from a record's FirstAttemptUtc, and a
        /// failure arriving more than ten minutes after that resets the count to zero, then counts
        /// itself as attempt 1 of a new window.
        /// </summary>
        private const int ATTEMPT_WINDOW_MINUTES = 10;

        /// <summary>
        /// Global limit over all sources, counted in the same ten-minute window. The twelfth
        /// failure locks every source, including ones that have no record.
        /// </summary>
        private const int GLOBAL_MAX_ATTEMPTS = 12;
        private const int GLOBAL_LOCKOUT_MINUTES = 30;

        /// <summary>
        /// ApplicationData resolves against the running account's profile, so processes under
        /// different accounts read and write different files.
        /// </summary>
        private static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");

        private static readonly string StateFile = Path.Combine(Dir, "ratelimit.json");

        /// <summary>
        /// Mutable counter. Code locks the instance itself before reading or changing its fields,
        /// and LockedUntilUtc stays null until the limit is reached.
        /// </summary>
        private class Record
        {
            public int FailedAttempts { get; set; }
            public DateTime FirstAttemptUtc { get; set; }
            public DateTime? LockedUntilUtc { get; set; }
        }

        /// <summary>
        /// Shape of the JSON file: per-source records keyed by source string, plus one global
        /// record. The initializers give non-null defaults, but a file holding explicit nulls still
        /// yields nulls, which Load checks for.
        /// </summary>
        private class Persisted
        {
            public System.Collections.Generic.Dictionary<string, Record> Devices { get; set; } = new();
            public Record Global { get; set; } = new();
        }

        /// <summary>
        /// Keyed by the caller-supplied source string. A missing key means no failures are on
        /// record for that source.
        /// </summary>
        private readonly ConcurrentDictionary<string, Record> _records = new();
        /// <summary>
        /// Kept as one fixed instance because it doubles as the lock object; Load copies fields
        /// into it rather than replacing it.
        /// </summary>
        private readonly Record _global = new();
        /// <summary>
        /// Serializes Save calls so two threads never write the file at once.
        /// </summary>
        private readonly object _saveLock = new();

        public RateLimiter()
        {
            Load();
        }

        /// <summary>
        /// Returns true with the time left while either lockout is in force. The global check runs
        /// first, so a global lockout reports its own remaining time even if the source is also
        /// locked. Clearing an expired lock here is not written to disk until the next Save.
        /// </summary>
        public bool IsLocked(string source, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;

            // Global check
            lock (_global)
            {
                if (_global.LockedUntilUtc.HasValue && _global.LockedUntilUtc.Value > DateTime.UtcNow)
                {
                    remaining = _global.LockedUntilUtc.Value - DateTime.UtcNow;
                    return true;
                }
                else if (_global.LockedUntilUtc.HasValue)
                {
                    // The expired global lockout is cleared and its count zeroed. The next failure
                    // then counts from one, or opens a new window if the old one has lapsed.
                    _global.LockedUntilUtc = null;
                    _global.FailedAttempts = 0;
                }
            }

            // Device check
            if (string.IsNullOrEmpty(source) || !_records.TryGetValue(source, out var record))
                return false;

            // Reaching here means the source has a record; null, empty and unknown sources have
            // already returned false.
            lock (record)
            {
                if (record.LockedUntilUtc.HasValue && record.LockedUntilUtc.Value > DateTime.UtcNow)
                {
                    remaining = record.LockedUntilUtc.Value - DateTime.UtcNow;
                    return true;
                }
                if (record.LockedUntilUtc.HasValue)
                {
                    // An expired per-source lockout drops the whole record, so the source's next
                    // failure starts a fresh count and window.
                    _records.TryRemove(source, out _);
                }
            }

            return false;
        }

        /// <summary>
        /// Counts one failure against the global record and, when source is non-empty, against that
        /// source's record; either may start a lockout, and then the state is persisted. Example:
        /// failures from one source at 0, 2, 4, 6 and 8 minutes give counts 1 to 5, and the fifth
        /// sets LockedUntilUtc to minute 38.
        /// </summary>
        public void RegisterFailure(string source)
        {
            var now = DateTime.UtcNow;

            // Global increment
            lock (_global)
            {
                // A default global record has FirstAttemptUtc at DateTime.MinValue, so its first
                // failure lands here and opens the window at now.
                if (now - _global.FirstAttemptUtc > TimeSpan.FromMinutes(ATTEMPT_WINDOW_MINUTES))
                {
                    _global.FailedAttempts = 0;
                    _global.FirstAttemptUtc = now;
                }
                _global.FailedAttempts++;
                if (_global.FailedAttempts >= GLOBAL_MAX_ATTEMPTS)
                {
                    // Further failures while still inside the window keep the count at or above
                    // the limit, so each one moves LockedUntilUtc forward again.
                    _global.LockedUntilUtc = now.AddMinutes(GLOBAL_LOCKOUT_MINUTES);
                }
            }

            // Device increment
            if (!string.IsNullOrEmpty(source))
            {
                // A new record starts its window at now, so the window check below leaves it alone
                // and the count goes from 0 to 1.
                var record = _records.GetOrAdd(source, _ => new Record { FirstAttemptUtc = now });
                lock (record)
                {
                    if (now - record.FirstAttemptUtc > TimeSpan.FromMinutes(ATTEMPT_WINDOW_MINUTES))
                    {
                        record.FailedAttempts = 0;
                        record.FirstAttemptUtc = now;
                    }
                    record.FailedAttempts++;
                    if (record.FailedAttempts >= MAX_ATTEMPTS)
                    {
                        record.LockedUntilUtc = now.AddMinutes(LOCKOUT_MINUTES);
                    }
                }
            }

            // Written on every failure, so the file holds the count even if the process ends right
            // after.
            Save();
        }

        /// <summary>
        /// A success removes this source's record entirely. It also clears the global count and any
        /// global lockout, so one good attempt restores the full global budget for every source.
        /// </summary>
        public void RegisterSuccess(string source)
        {
            if (!string.IsNullOrEmpty(source))
            {
                _records.TryRemove(source, out _);
            }
            lock (_global)
            {
                _global.FailedAttempts = 0;
                // Starts a new global window at the moment of success.
                _global.FirstAttemptUtc = DateTime.UtcNow;
                _global.LockedUntilUtc = null;
            }
            Save();
        }

        /// <summary>
        /// Reports how many more failures are allowed before the tighter of the two limits locks.
        /// Example: a source with 3 failures while the global count is 10 gives min(2, 2) = 2; with
        /// a global count of 11 it gives 1. No window check runs here, so a count from a lapsed
        /// window still reduces the figure.
        /// </summary>
        public int RemainingAttempts(string source)
        {
            // A source with no record has the full per-source budget.
            int deviceRemaining = MAX_ATTEMPTS;
            if (!string.IsNullOrEmpty(source) && _records.TryGetValue(source, out var record))
            {
                lock (record)
                {
                    deviceRemaining = Math.Max(0, MAX_ATTEMPTS - record.FailedAttempts);
                }
            }

            int globalRemaining;
            lock (_global)
            {
                globalRemaining = Math.Max(0, GLOBAL_MAX_ATTEMPTS - _global.FailedAttempts);
            }

            return Math.Min(deviceRemaining, globalRemaining);
        }

        /// <summary>
        /// Restores state at construction. A missing file means a first run, and any read or parse
        /// error leaves the limiter empty instead of throwing.
        /// </summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(StateFile)) return;
                string json = File.ReadAllText(StateFile);
                var data = JsonSerializer.Deserialize<Persisted>(json);
                if (data == null) return;

                if (data.Global != null)
                {
                    // Copied field by field because _global cannot be replaced; it is readonly and
                    // used as a lock.
                    _global.FailedAttempts = data.Global.FailedAttempts;
                    _global.FirstAttemptUtc = data.Global.FirstAttemptUtc;
                    _global.LockedUntilUtc = data.Global.LockedUntilUtc;
                }

                if (data.Devices != null)
                {
                    foreach (var kv in data.Devices)
                    {
                        // Null entries are skipped. Deserialized records are stored as they are
                        // and become the lock objects for their sources.
                        if (kv.Value != null)
                            _records[kv.Key] = kv.Value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a snapshot and overwrites the file. Write errors are swallowed, so the running
        /// process carries on with its in-memory counts.
        /// </summary>
        private void Save()
        {
            lock (_saveLock)
            {
                try
                {
                    // Copying the entries into a plain Dictionary gives the serializer a fixed set
                    // of keys to write.
                    var persist = new Persisted
                    {
                        Devices = new System.Collections.Generic.Dictionary<string, Record>(_records)
                    };
                    lock (_global)
                    {
                        // Copied under the global lock, so the three written global values come
                        // from one moment.
                        persist.Global = new Record
                        {
                            FailedAttempts = _global.FailedAttempts,
                            FirstAttemptUtc = _global.FirstAttemptUtc,
                            LockedUntilUtc = _global.LockedUntilUtc
                        };
                    }
                    // Creates the folder on the first save; once it exists this does nothing.
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(StateFile, JsonSerializer.Serialize(persist));
                }
                catch { }
            }
        }
    }
}
