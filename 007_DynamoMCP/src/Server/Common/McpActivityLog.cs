using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// The diagnostic file for MCP activity, kept apart from Dynamo's own log so that a client's
    /// request history can be shared without the rest of Dynamo's logging going with it, and
    /// enabled only where diagnostics are wanted.
    /// <para>
    /// Tool arguments are never written here: a mutation can carry a whole graph JSON, and graphs
    /// routinely hold credentials. The log records what was asked of Dynamo, that is, the tool
    /// name, the calling client and the outcome, and masks anything that looks like a credential as
    /// a safety net.
    /// </para>
    /// </summary>
    internal static class McpActivityLog
    {
        /// <summary>
        /// The prefix and extension together form the pattern DeleteOldFiles matches. Changing
        /// either one leaves files written under the old name unpruned.
        /// </summary>
        internal const string FilePrefix = "dynamoMcpLog_";

        internal const string FileExtension = ".txt";

        /// <summary>
        /// The longest error text written on one log line before it is cut short.
        /// </summary>
        internal const int MaxErrorMessageLength = 500;

        internal const int MaxClientTextLength = 128;

        internal const string RedactedText = "[REDACTED]";

        /// <summary>
        /// The gate guards writer, logDirectory, currentFileBytes and LogPath together.
        /// </summary>
        private static readonly object gate = new object();

        private static StreamWriter? writer;

        private static string? logDirectory;

        /// <summary>
        /// This counts bytes written to the current file, header included, so the roll-over
        /// decision needs no file-system call.
        /// </summary>
        private static long currentFileBytes;

        /// <summary>
        /// Requiring at least 16 token characters keeps the plain word "Bearer" in prose from being
        /// masked. The word itself is kept in the replacement.
        /// </summary>
        private static readonly Regex bearerPattern = new Regex(
            @"\bBearer\s+[A-Za-z0-9\-._~+/]{16,}=*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The header and payload of a JWT both begin with "eyJ", the base64url form of an opening
        /// brace and quote. The signature part may be empty.
        /// </summary>
        private static readonly Regex jwtPattern = new Regex(
            @"\beyJ[A-Za-z0-9_-]+\.eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The value stops at whitespace, quotes, &amp;, comma, semicolon, ] or }, so surrounding
        /// JSON or query-string text survives. For example, "password": "abc" becomes "password":
        /// "[REDACTED]".
        /// </summary>
        private static readonly Regex secretPairPattern = new Regex(
            @"\b(?<key>(?:access|refresh|id|bearer|auth)[_-]?token|client[_-]?secret|api[_-]?key|password|secret|token)(?<sep>""?\s*[:=]\s*""?)(?<value>[^\s""'&,;\]}]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Where the file is being written, or null before <see cref="Start"/> has succeeded.
        /// </summary>
        internal static string? LogPath { get; private set; }

        internal static bool IsRunning
        {
            get
            {
                lock (gate)
                {
                    return writer != null;
                }
            }
        }

        /// <summary>
        /// Open a new file in the given folder, creating the folder if needed, and prune older
        /// activity files there. Returns the file's path, or null with an error description.
        /// </summary>
        internal static string? Start(string directory, out string? error)
        {
            error = null;
            lock (gate)
            {
                // A second Start returns the current path and ignores the directory argument.
                if (writer != null)
                {
                    return LogPath;
                }

                if (string.IsNullOrWhiteSpace(directory))
                {
                    error = "Dynamo's log folder is unknown";
                    return null;
                }

                try
                {
                    Directory.CreateDirectory(directory);
                    logDirectory = directory;
                    // The new file is opened before pruning so that DeleteOldFiles can exclude it
                    // by LogPath.
                    OpenNewFile(null);
                    DeleteOldFiles();
                    return LogPath;
                }
                catch (Exception ex)
                {
                    error = $"{ex.GetType().Name}: {ex.Message}";
                    // A partly opened writer is closed so that IsRunning stays false after a
                    // failed start.
                    CloseWriter();
                    logDirectory = null;
                    return null;
                }
            }
        }

        /// <summary>
        /// Write one line. This never throws: diagnostics must not be able to fail the request they
        /// are describing, including when the file has been removed or the drive is full.
        /// </summary>
        internal static void Write(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                // Redaction and formatting happen outside the lock, so only the file write is
                // serialised.
                var line = $"{DateTime.UtcNow:u} : {Redact(message)}";
                lock (gate)
                {
                    if (writer == null)
                    {
                        return;
                    }
                    // The newline is ASCII, so its character count equals its UTF-8 byte count.
                    var lineBytes = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                    // With the default 10485760-byte limit, a file at 10485700 bytes rolls over
                    // before a 100-byte line. A single line larger than the limit is still written
                    // whole.
                    if (currentFileBytes > 0 && currentFileBytes + lineBytes > MaxFileBytes)
                    {
                        RollOver();
                    }
                    WriteLineCore(line);
                }
            }
            catch (Exception)
            {
                // Ignored deliberately; see the summary above.
            }
        }

        /// <summary>
        /// The default is 10 * 1024 * 1024 = 10485760 bytes.
        /// </summary>
        internal static long MaxFileBytes { get; set; } = 10 * 1024 * 1024;

        /// <summary>
        /// The count includes the file currently being written.
        /// </summary>
        internal static int MaxFilesKept { get; set; } = 10;

        internal static void Stop()
        {
            lock (gate)
            {
                if (writer == null)
                {
                    return;
                }

                try
                {
                    WriteLineCore($"{DateTime.UtcNow:u} : MCP activity log closed");
                }
                catch
                {
                    // Closing must not throw at shutdown.
                }

                CloseWriter();
                // Clearing the folder lets a later Start choose a different one.
                logDirectory = null;
            }
        }

        internal static void WriteToolCall(
            string toolName,
            string? clientId,
            object? requestId,
            TimeSpan duration,
            string? resultText,
            Exception? exception)
        {
            bool ok;
            string? detail;
            if (exception != null)
            {
                ok = false;
                detail = $"{exception.GetType().Name}: {exception.Message}";
            }
            else
            {
                (ok, detail) = ClassifyToolResult(resultText);
            }
            // "success with errors" means the result reported success but also carried a non-empty
            // errors array.
            var outcome = !ok ? "error" : detail != null ? "success with errors" : "success";

            var name = string.IsNullOrWhiteSpace(toolName) ? "(none)" : CleanForLog(toolName, MaxClientTextLength);
            var message = $"Tool call '{name}' client={DescribeClientId(clientId)} " +
                          $"request={DescribeRequestId(requestId)} duration={(long)duration.TotalMilliseconds} ms outcome={outcome}";
            if (detail != null)
            {
                message += $" {(ok ? "errors" : "error")}=\"{Shorten(detail)}\"";
            }
            Write(message);
        }

        internal static void WriteException(string context, Exception exception)
        {
            // This goes through Write, so the exception text and stack trace are redacted like any
            // other line.
            Write($"{context}: {exception.GetType().Name}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }

        internal static void WriteStackTrace(Exception exception)
        {
            Write($"Stack trace of {exception.GetType().Name}:{Environment.NewLine}{exception.StackTrace}");
        }

        /// <summary>
        /// Dynamo's MCP node tools report a failed call as a result whose text is a JSON document
        /// with <c>success</c> false (some tools use <c>error</c> true, or a top-level
        /// <c>error</c>), rather than as a protocol-level error - so the logged outcome has to be
        /// judged from the result too. Unrecognised or non-JSON results are logged as successes:
        /// the log must not be able to turn a good result into a diagnostic of its own failing.
        /// </summary>
        internal static (bool ok, string? detail) ClassifyToolResult(string? resultText)
        {
            if (string.IsNullOrWhiteSpace(resultText))
            {
                return (true, null);
            }

            // Only results shaped like a JSON object are candidates; prose that happens to contain
            // the word "success" must not be read as JSON.
            var trimmed = resultText.TrimStart();
            // The cheap prefix check avoids parsing, and catching JsonException for, every prose
            // result.
            if (!trimmed.StartsWith('{'))
            {
                return (true, null);
            }

            try
            {
                using var document = JsonDocument.Parse(trimmed);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return (true, null);
                }

                // A present, non-null error is checked before success, so it decides the outcome
                // even when success is true.
                if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                {
                    // A non-string error is logged as its raw JSON text.
                    var text = error.ValueKind == JsonValueKind.String ? error.GetString() : error.GetRawText();
                    return (false, string.IsNullOrWhiteSpace(text) ? "(no error message)" : text);
                }

                if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
                {
                    return (false, DescribeFailure(root));
                }

                return (true, ReadErrors(root));
            }
            catch (JsonException)
            {
                return (true, null);
            }
        }

        /// <summary>
        /// Mask anything that authenticates a request. Applied to every message rather than only to
        /// exception text, because a graph JSON echoed back in an error can carry auth headers and
        /// encrypted credential properties just as easily (FindAndReplaceNodes, CreateDynamoGraph).
        /// </summary>
        internal static string Redact(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }
            var redacted = bearerPattern.Replace(message, "Bearer [REDACTED]");
            redacted = jwtPattern.Replace(redacted, RedactedText);
            // Bearer tokens are masked first, while the header word is still intact. The key/value
            // pass then keeps the key and separator, so token=abc becomes token=[REDACTED].
            redacted = secretPairPattern.Replace(redacted, m => $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{RedactedText}");
            return redacted;
        }

        internal static string DescribeClientId(string? clientId)
        {
            return string.IsNullOrWhiteSpace(clientId) ? "anonymous" : CleanForLog(clientId, MaxClientTextLength);
        }

        /// <summary>
        /// Client-supplied text lands in a line-oriented log, so control characters are replaced
        /// with spaces and the length bounded. Parameter values are deliberately never selected for
        /// logging at all; see class remarks.
        /// </summary>
        internal static string CleanForLog(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(Math.Min(text.Length, maxLength));
            foreach (var ch in text)
            {
                // U+2028 and U+2029 are separators rather than control characters, so they are
                // replaced explicitly; some viewers treat them as line breaks.
                builder.Append(char.IsControl(ch) || ch == '\u2028' || ch == '\u2029' ? ' ' : ch);
            }
            var cleaned = builder.ToString().Trim();
            // The text is trimmed before being cut, and the ellipsis is added beyond the limit. A
            // 130-character name with a limit of 128 becomes 128 characters plus "...".
            return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength) + "...";
        }

        private static string DescribeFailure(JsonElement root)
        {
            if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!;
            }
            return ReadErrors(root) ?? "(no error message)";
        }

        private static string? ReadErrors(JsonElement root)
        {
            if (!root.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Non-string and blank entries in errors are ignored.
            var items = errors.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .ToList();
            return items.Count > 0 ? string.Join("; ", items) : null;
        }

        private static string DescribeRequestId(object? requestId)
        {
            var text = requestId?.ToString();
            return string.IsNullOrWhiteSpace(text) ? "(none)" : CleanForLog(text, 64);
        }

        private static string Shorten(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "(no error message)";
            }
            // Double quotes become single quotes because the detail is written inside double
            // quotes on the log line.
            return CleanForLog(Redact(text).Replace('"', '\''), MaxErrorMessageLength);
        }

        /// <summary>
        /// A fresh, uniquely named file for every start and every roll-over.
        /// </summary>
        private static void OpenNewFile(string? continuedFrom)
        {
            var path = Path.Combine(logDirectory!, $"{FilePrefix}{Guid.NewGuid()}{FileExtension}");
            // CreateNew fails rather than overwrite an existing file. FileShare.Read lets others
            // read the log while it is being written.
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // UTF-8 without a BOM, so the byte count starts at zero with no uncounted preamble.
            writer = new StreamWriter(stream, new UTF8Encoding(false));
            LogPath = path;
            currentFileBytes = 0;
            var header = $"Dynamo MCP log started {DateTime.UtcNow:u}";
            if (continuedFrom != null)
            {
                header += $" (continued from {continuedFrom})";
            }
            WriteLineCore(header);
        }

        private static void RollOver()
        {
            var previous = Path.GetFileName(LogPath);
            // This uses integer division: 10485760 / 1048576 = 10. A limit under 1 MiB prints 0.
            WriteLineCore($"{DateTime.UtcNow:u} : Log file reached {MaxFileBytes / (1024 * 1024)} MB; continuing in a new file");
            CloseWriter();
            OpenNewFile(previous);
            DeleteOldFiles();
        }

        private static void WriteLineCore(string line)
        {
            writer!.WriteLine(line);
            // Flushing every line keeps the file complete up to the last entry if the process ends
            // abruptly.
            writer.Flush();
            currentFileBytes += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
        }

        private static void CloseWriter()
        {
            try
            {
                writer?.Dispose();
            }
            catch
            {
                // Best effort; the file is abandoned either way.
            }
            writer = null;
            LogPath = null;
            currentFileBytes = 0;
        }

        /// <summary>
        /// Keeps the newest <see cref="MaxFilesKept"/> activity files in the folder, deleting the
        /// rest.
        /// </summary>
        private static void DeleteOldFiles()
        {
            if (logDirectory == null)
            {
                return;
            }

            try
            {
                var directory = new DirectoryInfo(logDirectory);
                var files = directory.GetFiles(FilePrefix + "*" + FileExtension)
                    .Where(f => !string.Equals(f.FullName, LogPath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(Math.Max(0, MaxFilesKept - 1));
                foreach (var file in files)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                        // A file still held open, or already gone, is left for the next start.
                    }
                }
            }
            catch (Exception)
            {
                // Directory listing is best effort.
            }
        }
    }
}
