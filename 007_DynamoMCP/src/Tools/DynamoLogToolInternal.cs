/*
 * Returns the last lines of the Dynamo log text, optionally filtered, along with the notifications
 * collected from the logger. TailDynamoLogInternal gets the model's logger and, if it differs from
 * the one subscribed to, re-attaches. Re-attaching clears the captured list and reseeds it with
 * that logger's startup notifications. The log text is then split into lines, filtered
 * case-insensitively, and cut to the newest matches. Two static locks guard the shared state:
 * subscribeLock for the attached logger and capturedNotificationsLock for the list. Failures come
 * back as unsuccessful responses instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools
{
    /// <summary>
    /// Provides logic for retrieving recent log lines from the Dynamo log.
    /// </summary>
    internal static class DynamoLogToolInternal
    {
        /// <summary>
        /// Used when the caller gives no line count.
        /// </summary>
        internal const int DefaultLineCount = 100;
        /// <summary>
        /// Upper bound on a requested count; for example, 5000 is lowered to 2000.
        /// </summary>
        internal const int MaxLineCount = 2000;

        private static readonly object capturedNotificationsLock = new();
        /// <summary>
        /// When both locks are held, subscribeLock is taken first and capturedNotificationsLock
        /// inside it; OnNotificationLogged takes only the inner lock.
        /// </summary>
        private static readonly object subscribeLock = new();
        private static readonly List<StartupNotificationInfo> capturedNotifications = new();
        private static DynamoLogger? attachedLogger;

        internal static void AttachToLogger(DynamoLogger? logger)
        {
            lock (subscribeLock)
            {
                // Detaching first keeps the handler from being added twice and clears
                // notifications captured from the previous logger.
                UnsubscribeCurrentLogger();

                if (logger is null)
                {
                    // A null logger leaves nothing attached and the captured list empty.
                    return;
                }

                attachedLogger = logger;
                logger.NotificationLogged += OnNotificationLogged;
            }

            // Seeding runs after the subscription lock is released, so a notification logged in
            // between lands ahead of the startup notifications in the list.
            lock (capturedNotificationsLock)
            {
                foreach (NotificationMessage notification in logger.StartupNotifications ?? Enumerable.Empty<NotificationMessage>())
                {
                    capturedNotifications.Add(ToStartupNotificationInfo(notification));
                }
            }
        }

        internal static void DetachFromLogger()
        {
            lock (subscribeLock)
            {
                UnsubscribeCurrentLogger();
            }
        }

        private static void UnsubscribeCurrentLogger()
        {
            // The field is cleared before the handler is removed, so later checks see no logger
            // even if removal is still in progress.
            DynamoLogger? prev = attachedLogger;
            attachedLogger = null;
            if (prev is not null)
            {
                prev.NotificationLogged -= OnNotificationLogged;
            }

            lock (capturedNotificationsLock)
            {
                capturedNotifications.Clear();
            }
        }

        private static void EnsureAttachedToCurrentLogger(DynamoLogger? logger)
        {
            lock (subscribeLock)
            {
                // Only a different logger instance triggers a re-attach, which discards everything
                // captured so far.
                if (ReferenceEquals(attachedLogger, logger))
                {
                    return;
                }
            }

            AttachToLogger(logger);
        }

        private static void OnNotificationLogged(NotificationMessage? notification)
        {
            if (notification is null)
            {
                return;
            }

            lock (capturedNotificationsLock)
            {
                capturedNotifications.Add(ToStartupNotificationInfo(notification));
            }
        }

        /// <summary>
        /// Returns a copy of startup notifications accumulated since <see cref="AttachToLogger"/> was called.
        /// </summary>
        internal static List<StartupNotificationInfo> GetCapturedStartupNotifications()
        {
            lock (capturedNotificationsLock)
            {
                // Returns a copy so callers can enumerate it without holding the lock while
                // handlers keep appending.
                return capturedNotifications.ToList();
            }
        }

        private static StartupNotificationInfo ToStartupNotificationInfo(NotificationMessage notification)
        {
            return new StartupNotificationInfo
            {
                Sender = notification.Sender,
                Title = notification.Title,
                ShortMessage = notification.ShortMessage,
                DetailedMessage = notification.DetailedMessage,
            };
        }

        public static string TailDynamoLogInternal(TailDynamoLogArgs? args)
        {
            try
            {
                var dynamoModel = DynamoToolHelper.GetDynamoModel();
                DynamoLogger? logger = dynamoModel?.Logger;
                if (logger is null)
                {
                    return new TailDynamoLogResponse(false, "Dynamo logger not available", null);
                }

                EnsureAttachedToCurrentLogger(logger);

                // A missing args object or a missing line count both fall back to
                // DefaultLineCount.
                int lineCount = args?.Lines ?? DefaultLineCount;
                if (lineCount <= 0)
                {
                    return new TailDynamoLogResponse(false, "'lines' must be greater than zero", null);
                }
                lineCount = Math.Min(lineCount, MaxLineCount);

                string allText = logger.LogText ?? string.Empty;
                // Empty text yields no lines rather than one empty line. For example, "a\r\nb\n"
                // becomes "a\nb" and then ["a","b"].
                string[] allLines = allText.Length == 0
                    ? Array.Empty<string>()
                    : allText.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');

                IEnumerable<string> lines = allLines;
                string? filter = args?.Filter;
                // A filter that is empty or only whitespace is ignored, so every line matches.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    lines = lines.Where(line => line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                List<string> matchedLines = lines.ToList();
                int totalLineCount = allLines.Length;
                int matchedLineCount = matchedLines.Count;
                // Keeps the newest matches: with 250 matches and a count of 100, the first 150 are
                // skipped; with 30 matches, nothing is skipped.
                List<string> returnedLines = matchedLines.Skip(Math.Max(0, matchedLineCount - lineCount)).ToList();

                // TotalLineCount counts unfiltered lines, while Truncated reports whether some
                // matches were left out.
                var result = new TailDynamoLogResult
                {
                    LogLines = returnedLines,
                    LogPath = logger.LogPath,
                    TotalLineCount = totalLineCount,
                    MatchedLineCount = matchedLineCount,
                    ReturnedLineCount = returnedLines.Count,
                    Truncated = matchedLineCount > returnedLines.Count,
                    StartupNotifications = GetCapturedStartupNotifications()
                };

                return new TailDynamoLogResponse(true, "Dynamo log retrieved successfully", result);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while getting the model, is reported as a
                // failed response with its message.
                return new TailDynamoLogResponse(false, $"Failed to read Dynamo log: {ex.Message}", null);
            }
        }
    }
}
