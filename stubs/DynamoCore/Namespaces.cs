// Stand-in for host program namespaces that this project imports but takes no type from.
namespace Autodesk.DesignScript.Interfaces { internal static class NamespaceMarker { } }
namespace Dynamo.Engine.CodeGeneration { internal static class NamespaceMarker { } }
namespace Dynamo.Engine.NodeToCode { internal static class NamespaceMarker { } }
namespace Dynamo.Events { internal static class NamespaceMarker { } }
namespace Dynamo.Exceptions { internal static class NamespaceMarker { } }
namespace DynamoUtilities { internal static class NamespaceMarker { } }
namespace ProtoCore.Exceptions { internal static class NamespaceMarker { } }
namespace DynamoServices { internal static class NamespaceMarker { } }
