using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Independent, append-only tool-call journal for troubleshooting.
///
/// Independence contract: every write is wrapped in try/catch and silently swallowed; a log
/// failure must never fail a tool call or a turn.
///
/// Secret-looking values (api_key/password/passwd/token/secret/authorization keys) in the
/// argument text are redacted to "***" before it is written.
/// </summary>
public static class ToolCallJournal
{
    /// <summary>
    /// One process-wide lock makes the size check, rotation and append happen as a single step for
    /// every caller in this process.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Size is checked before each append, so the file can go past 10MB by one record before it
    /// rotates.
    /// </summary>
    private const long MaxBytes = 10L * 1024 * 1024; // 10MB

    // Matches JSON key = value pairs whose key name looks secret-bearing, e.g.
    //   "api_key": "sk-abc" | "password":"hunter2" | token=... | secret: x | authorization: ...
    // Captured group 1 is the key plus delimiter (preserved); group 2 is the value
    // (a whole quoted string or a bare token) that gets replaced with ***.
    private static readonly Regex SecretPattern = new(
        "(\"?[A-Za-z0-9_]*(?:api[_-]?key|password|passwd|token|secret|authorization)[A-Za-z0-9_]*\"?\\s*[:=]\\s*)(\"(?:[^\"\\\\]|\\\\.)*\"?|[^\",}\\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string FilePath => DataDirConfig.GetPath("tool_call_log.jsonl");

    /// <summary>
    /// Writes a <c>call</c> record for a tool call about to execute. Returns a
    /// <c>logId</c> to pair with a later <see cref="End"/> (independent of provider callId).
    /// </summary>
    public static string Begin(string callId, string sessionId, int turn, int step, string toolName,
                               string? canonicalToolId, string argumentsJson)
    {
        // A fresh id for every call keeps call/result pairs distinct even when a provider callId
        // repeats.
        var logId = Guid.NewGuid().ToString("N");
        // Arguments are redacted before truncation, so the cut at 2000 chars cannot split a secret
        // and hide it from the pattern.
        Write(new
        {
            type = "call",
            id = logId,
            call_id = callId,
            session_id = sessionId,
            turn,
            step,
            tool = toolName,
            canonical = canonicalToolId,
            args = Truncate(Sanitize(argumentsJson), 2000),
            ts = DateTime.UtcNow.ToString("o")
        });
        return logId;
    }

    /// <summary>Writes a <c>result</c> record finishing a <see cref="Begin"/>.</summary>
    public static void End(string logId, bool isError, string? errorCode, string? content, long elapsedMs)
    {
        // A blank logId writes nothing.
        if (string.IsNullOrWhiteSpace(logId)) return;
        Write(new
        {
            type = "result",
            id = logId,
            ok = !isError,
            code = errorCode,
            result = Truncate(content, 1000),
            elapsed_ms = elapsedMs,
            ts = DateTime.UtcNow.ToString("o")
        });
    }

    /// <summary>Writes a <c>permission</c> record. Never records secret values — only tools/levels.</summary>
    public static void Permission(string toolName, PermissionLevel required, PermissionLevel current,
                                  string decision, string? rule, string? detail = null)
    {
        Write(new
        {
            type = "permission",
            tool = toolName,
            required = required.ToString(),
            current = current.ToString(),
            decision,
            rule,
            detail,
            ts = DateTime.UtcNow.ToString("o")
        });
    }

    private static void Write(object record)
    {
        try
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Serializing outside the lock keeps the lock short; the trailing newline gives one
            // JSON object per line.
            var line = JsonSerializer.Serialize(record) + "\n";
            lock (_lock)
            {
                // Rotation runs under the same lock as the append, so no record lands between the
                // size check and the move.
                RollIfNeeded(path);
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging is observational only — must never throw into tool execution.
        }
    }

    private static void RollIfNeeded(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var info = new FileInfo(path);
            if (info.Length < MaxBytes) return;

            // Rotate once: keep only a single .1 backup, drop anything older.
            var backup = path + ".1";
            // File.Move throws when the target exists, so the old backup is deleted first; at most
            // the live file and one .1 file remain.
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(path, backup);
        }
        catch { /* rotation failure must not fail the write */ }
    }

    /// <summary>
    /// Null or empty becomes "". Longer values get "…" appended, so 2500 chars cut to 2000 come out
    /// as 2001 chars.
    /// </summary>
    private static string Truncate(string? value, int max)
        => string.IsNullOrEmpty(value) ? "" : (value.Length > max ? value[..max] + "…" : value);

    /// <summary>
    /// Redacts secret-looking values in argument JSON before it hits the journal.
    /// </summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // A quoted value becomes "***" with its quotes kept, so the JSON stays valid. Example:
        // "access_token": "abc" becomes "access_token": "***". A bare value such as passwd=abc
        // becomes passwd=***.
        return SecretPattern.Replace(value, m =>
            m.Groups[1].Value + (m.Groups[2].Value.StartsWith('"') ? "\"***\"" : "***"));
    }
}
