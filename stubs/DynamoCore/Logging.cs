// Stand-in for the host program's logging types (Dynamo.Logging), written from this project's calls.
namespace Dynamo.Logging
{
    public enum LogLevel { Console, File, Warning, Error }

    public enum WarningLevel { Mild }

    public interface ILogMessage
    {
        string Message { get; }
        LogLevel Level { get; }
    }

    /// <summary>Something that raises log messages for the host to print.</summary>
    public interface ILogSource
    {
        event Action<ILogMessage> MessageLogged;
    }

    public class LogMessage : ILogMessage
    {
        private LogMessage(string message, LogLevel level) { Message = message; Level = level; }

        public string Message { get; }
        public LogLevel Level { get; }

        public static LogMessage Info(string message) => new LogMessage(message, LogLevel.Console);
        public static LogMessage Error(string message) => new LogMessage(message, LogLevel.Error);
        public static LogMessage Warning(string message, WarningLevel level) => new LogMessage(message, LogLevel.Warning);

        public override string ToString() => $"{Level}: {Message}";
    }

    public enum Actions { Start, Create, Changed, Click, Export, Play, Run, Search, VisualizationOnOff }

    /// <summary>The host's usage analytics. The stand-in sends nothing anywhere.</summary>
    public static class Analytics
    {
        public static void TrackEvent(Actions action, string category, string description, int? value = null) { }

        public static void TrackException(Exception ex, bool isFatal) { }
    }

    /// <summary>A notice for the user, raised by the logger.</summary>
    public class NotificationMessage(string sender, string shortMessage, string detailedMessage, string title)
    {
        public string Sender { get; } = sender;
        public string ShortMessage { get; } = shortMessage;
        public string DetailedMessage { get; } = detailedMessage;
        public string Title { get; } = title;
    }

    /// <summary>The host's log: it keeps every line in memory and appends it to its file.</summary>
    public class DynamoLogger : ILogSource
    {
        private readonly object gate = new();
        private readonly System.Text.StringBuilder text = new();

        public DynamoLogger(string logDirectory)
        {
            LogPath = Path.Combine(logDirectory, $"dynamoLog_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Environment.ProcessId}.txt");
        }

        public event Action<NotificationMessage> NotificationLogged;
        /// <summary>Raised for every line logged, for the host's console.</summary>
        public event Action<ILogMessage> MessageLogged;

        public string LogPath { get; }
        public string LogText { get { lock (gate) return text.ToString(); } }
        public List<NotificationMessage> StartupNotifications { get; } = new();

        public void Log(string message) => Log(message, LogLevel.Console);

        public void Log(string message, LogLevel level)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} : {(level == LogLevel.Error ? "ERROR: " : "")}{message}";
            lock (gate)
            {
                text.AppendLine(line);
                try { File.AppendAllText(LogPath, line + Environment.NewLine); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            MessageLogged?.Invoke(level == LogLevel.Error ? LogMessage.Error(message) : LogMessage.Info(message));
        }

        public void LogError(string error) => Log(error, LogLevel.Error);

        /// <summary>Logs a notice and raises it to listeners.</summary>
        public void LogNotification(string sender, string title, string shortMessage, string detailedMessage)
        {
            Log($"{sender}: {shortMessage}");
            NotificationLogged?.Invoke(new NotificationMessage(sender, shortMessage, detailedMessage, title));
        }
    }
}
