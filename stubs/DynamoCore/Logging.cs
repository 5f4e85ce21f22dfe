// Stand-in for the host program's logging types (Dynamo.Logging), written from this project's calls.
namespace Dynamo.Logging
{
    public enum LogLevel { Console, File, Warning, Error }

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

        public override string ToString() => $"{Level}: {Message}";
    }
}
