/*
 * Keeps a newest-first JSON list of finished sessions in the user's application data folder,
 * capped at 200 entries. Add reads the whole list through LoadAll, puts the new record in front,
 * trims the tail and rewrites the file. Clear deletes the file. All three methods take the same
 * static lock, and Add calls LoadAll while holding it, which works because C# locks can be
 * re-entered by the same thread. Read errors give an empty list and write errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ALROLIA.Core
{
    // Persistent log of completed remote-support sessions. Stored locally per machine.
    public class SessionRecord
    {
        public string PartnerName { get; set; }
        public string PartnerId { get; set; }
        public string Role { get; set; }
        public DateTime StartUtc { get; set; }
        public double DurationSeconds { get; set; }
    }

    public static class SessionHistory
    {
        private static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");
        private static readonly string HistoryFile = Path.Combine(Dir, "session_history.json");
        private const int MaxEntries = 200;
        private static readonly object _lock = new object();

        public static List<SessionRecord> LoadAll()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(HistoryFile)) return new List<SessionRecord>();
                    // A file holding the JSON literal null also deserializes to null and so yields
                    // an empty list.
                    return JsonSerializer.Deserialize<List<SessionRecord>>(File.ReadAllText(HistoryFile)) ?? new List<SessionRecord>();
                }
                catch { return new List<SessionRecord>(); }
            }
        }

        public static void Add(SessionRecord rec)
        {
            lock (_lock)
            {
                try
                {
                    // An unreadable or corrupt file loads as empty here, so the write below
                    // replaces it with a list holding only the new record.
                    var list = LoadAll();
                    list.Insert(0, rec); // newest first
                    // With 200 records already stored, the insert makes 201 and RemoveRange(200,
                    // 1) drops the single oldest one.
                    if (list.Count > MaxEntries) list.RemoveRange(MaxEntries, list.Count - MaxEntries);
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(HistoryFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { }
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                // After this, LoadAll takes the missing-file path and returns an empty list.
                try { if (File.Exists(HistoryFile)) File.Delete(HistoryFile); } catch { }
            }
        }
    }
}
