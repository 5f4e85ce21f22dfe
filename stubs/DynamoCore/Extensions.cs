// Stand-in for the host program's extension API (Dynamo.Extensions), written from this project's calls.
using Dynamo.Models;

namespace Dynamo.Extensions
{
    /// <summary>An extension the host creates, starts and shuts down.</summary>
    public interface IExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(StartupParams sp);
        void Ready(ReadyParams sp);
        void Shutdown();
    }

    /// <summary>Runs recordable commands on behalf of an extension.</summary>
    public interface ICommandExecutive
    {
        void ExecuteCommand(DynamoModel.RecordableCommand command, string uniqueId, string extensionName);
    }

    public class StartupParams
    {
        public StartupParams(Version dynamoVersion) { DynamoVersion = dynamoVersion; }

        public Version DynamoVersion { get; }
    }

    public class ReadyParams
    {
        // Read by name through reflection by extensions that need the model.
        private readonly DynamoModel dynamoModel;

        public ReadyParams(DynamoModel model)
        {
            dynamoModel = model;
            CommandExecutive = new ExtensionCommandExecutive(model);
        }

        public ICommandExecutive CommandExecutive { get; }
    }

    /// <summary>Hands an extension's commands to the model that executes them.</summary>
    public class ExtensionCommandExecutive : ICommandExecutive
    {
        private readonly DynamoModel model;

        public ExtensionCommandExecutive(DynamoModel model) { this.model = model; }

        public void ExecuteCommand(DynamoModel.RecordableCommand command, string uniqueId, string extensionName)
            => model.ExecuteCommand(command);
    }
}
