// Stand-in for the host's attributes and log events that the geometry library uses; the host's library loader reads them.
namespace Autodesk.DesignScript.Runtime
{
    /// <summary>Keeps a type or member out of the host's language.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class SupressImportIntoVMAttribute : Attribute { }

    /// <summary>Shows or hides a member in the host's library browser.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public IsVisibleInDynamoLibraryAttribute(bool visible) { Visible = visible; }
        public bool Visible { get; }
    }

    /// <summary>Marks a member obsolete; the message is the named resource of the given resource type.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class IsObsoleteAttribute : Attribute
    {
        public IsObsoleteAttribute(string descriptionResourceID, Type resourceType)
        {
            DescriptionResourceID = descriptionResourceID;
            ResourceType = resourceType;
        }
        public string DescriptionResourceID { get; }
        public Type ResourceType { get; }
    }

    /// <summary>The expression, in the host's language, used when a parameter is not given.</summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class DefaultArgumentAttribute : Attribute
    {
        public DefaultArgumentAttribute(string argumentExpression) { ArgumentExpression = argumentExpression; }
        public string ArgumentExpression { get; }
    }

    /// <summary>A method whose single-item list result may be returned as the item.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class AllowRankReductionAttribute : Attribute { }

    /// <summary>The keys of a method's dictionary result, one output port each.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.ReturnValue, AllowMultiple = false)]
    public sealed class MultiReturnAttribute : Attribute
    {
        public MultiReturnAttribute(string[] returnKeys) { ReturnKeys = returnKeys; }
        public string[] ReturnKeys { get; }
    }

    /// <summary>How a parameter or result changes with the document's scale factor.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class ScalingAttribute : Attribute
    {
        public ScalingAttribute(Scaling.ScalingDimensionEnum dimension) { Dimension = dimension; }
        public Scaling.ScalingDimensionEnum Dimension { get; }
    }

    public class Scaling
    {
        public enum ScalingDimensionEnum
        {
            Default, Absolute, Area, AreaScaling, CartesianPosition, Datum, Direction, Distance, Length,
            Linear, NormalComponent, Point, Radius, ScaleVector, UnitVector, Vector, Volatile, Volume
        }
    }
}

namespace ProtoGeometryGenerator
{
    /// <summary>Names the entity interface (and factory) a wrapper class is generated from.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class GenerateFromInterfaceAttribute : Attribute
    {
        public GenerateFromInterfaceAttribute(Type type, Type factoryType = null, Type[] extra = null)
        {
            Type = type;
            FactoryType = factoryType;
            Extra = extra;
        }
        public Type Type { get; }
        public Type FactoryType { get; }
        public Type[] Extra { get; }
    }

    /// <summary>Asks for a hidden overload of the named method with the given parameter types.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class GenerateShadowingAttribute : Attribute
    {
        public GenerateShadowingAttribute(string methodName, Type[] parameterTypes)
        {
            MethodName = methodName;
            ParameterTypes = parameterTypes;
        }
        public string MethodName { get; }
        public Type[] ParameterTypes { get; }
    }
}

namespace Dynamo.Graph.Nodes
{
    /// <summary>The library-browser category of a node.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class NodeCategoryAttribute : Attribute
    {
        public NodeCategoryAttribute(string category) { ElementCategory = category; }
        public string ElementCategory { get; }
    }
}

namespace DynamoServices
{
    /// <summary>Hands the warnings and notes that library code logs to whoever listens (the host prints them).</summary>
    public static class LogWarningMessageEvents
    {
        public static event Action<string> LogInfoMessage;

        public static void OnLogInfoMessage(string message) => LogInfoMessage?.Invoke(message);

        /// <summary>A note meant for hosts of at least the given version; this stand-in passes every note on.</summary>
        public static void OnLogInfoMessage(string message, Version minimumVersion) => OnLogInfoMessage(message);
    }
}
