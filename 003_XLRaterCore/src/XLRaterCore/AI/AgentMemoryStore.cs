/*
 * Keeps the AI assistant's past questions and answers as a JSON list in a per-user temp file,
 * newest first. Saving prepends an entry and keeps the newest 50. Feedback sets Helpful on the
 * newest entry with the same question. BuildMemoryContext turns up to 10 entries not marked
 * unhelpful into a prompt block, with answers cut to 300 characters. Every call reloads the file.
 * Failures while saving or marking are swallowed, and a missing or unreadable file reads as an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Persistent JSON memory of the AI assistant's conversations.
    /// File: %TEMP%\XLPlusPlus\agent_memory.json
    /// </summary>
    public static class AgentMemoryStore
    {
        /// <summary>
        /// Path.GetTempPath gives the current user's temp folder, so each user has a separate
        /// memory.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Path.GetTempPath(), "XLPlusPlus", "agent_memory.json");

        /// <summary>
        /// MaxEntries caps the file, ContextEntries caps the prompt block, and MaxAnswerChars caps
        /// each answer shown in it.
        /// </summary>
        private const int MaxEntries     = 50;
        private const int ContextEntries = 10;
        private const int MaxAnswerChars = 300;

        public static void SaveConversation(string question, string answer)
        {
            try
            {
                var all = LoadAll();
                // If the file could not be read, LoadAll returns an empty list, and this save
                // replaces the file with the new entry alone.
                all.Insert(0, new MemoryEntry   // newest first
                {
                    Question = question,
                    Answer   = answer,
                    AskedAt  = DateTime.Now
                });
                // With 50 entries stored, the new one goes first and Take(50) drops the oldest.
                Save(all.Take(MaxEntries).ToList());
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Records the user's thumbs up/down on the newest answer to this question.
        /// Answers marked unhelpful are left out of the memory context.
        /// </summary>
        public static void MarkFeedback(string question, bool helpful)
        {
            try
            {
                var all   = LoadAll();
                // The list is newest first, so FirstOrDefault finds the latest asking of the
                // question. The match is exact and case-sensitive.
                var entry = all.FirstOrDefault(e => e.Question == question);
                if (entry == null) return;
                entry.Helpful = helpful;
                Save(all);
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// The recent conversations as a block for the assistant's system prompt;
        /// empty when there is nothing to remember.
        /// </summary>
        public static string BuildMemoryContext()
        {
            // Helpful != false keeps entries with no feedback (null) as well as entries marked
            // helpful.
            var recent = LoadAll().Where(e => e.Helpful != false).Take(ContextEntries).ToList();
            if (recent.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine("=== MEMORY: this user's recent questions (newest first) ===");
            foreach (var e in recent)
            {
                string answer = e.Answer ?? "";
                // A 450-character answer becomes its first 300 characters followed by "…".
                if (answer.Length > MaxAnswerChars) answer = answer.Substring(0, MaxAnswerChars) + "…";
                sb.AppendLine("Q: " + e.Question);
                sb.AppendLine("A: " + answer + (e.Helpful == true ? "  [user found this helpful]" : ""));
            }
            return sb.ToString();
        }

        private static List<MemoryEntry> LoadAll()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<MemoryEntry>();
                // A file that holds the JSON null deserializes to null and is replaced by an empty
                // list.
                return JsonConvert.DeserializeObject<List<MemoryEntry>>(
                    File.ReadAllText(FilePath)) ?? new List<MemoryEntry>();
            }
            catch { return new List<MemoryEntry>(); }
        }

        private static void Save(List<MemoryEntry> all)
        {
            // Creates the folder if it does not exist, so the first save succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }

        // ── Entry model ───────────────────────────────────────────────────────

        public class MemoryEntry
        {
            public string? Question { get; set; }
            public string? Answer { get; set; }
            public bool? Helpful { get; set; }
            public DateTime AskedAt { get; set; }
        }
    }
}
