// Stand-in for the configuration file model (Jalmenex.CommonConfiguration), which is not available here:
// plain data classes, as the library reads them.
using System.Collections.Generic;
using Jalmenex.CommonConfiguration.NodeAttributes;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.Communications;
using Jalmenex.CommonConfiguration.ValueValidators;

namespace Jalmenex.CommonConfiguration
{
    public class DeviceConfiguration
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public Protocol Protocol { get; set; }
        public List<TreeNodes.Node> Nodes { get; set; } = new List<TreeNodes.Node>();
        public List<Services.BaseService> Services { get; set; } = new List<Services.BaseService>();
    }

    public class Protocol
    {
        public string Name { get; set; }
    }

    public enum ConfigValueType
    {
        Uint,
        Bool,
        Float,
        String,
        CFrmDT,
        CFrmD,
        CFrmT,
        FixPoint,
        Enum
    }
}

namespace Jalmenex.CommonConfiguration.TreeNodes
{
    public abstract class Node
    {
        public string Name { get; set; }
        public int TreeId { get; set; }
        public int TreeParentId { get; set; }
        public List<NodeOption> Options { get; set; } = new List<NodeOption>();
    }

    public class Catalog : Node
    {
        public bool IsVisble { get; set; } = true;
    }

    public class Parameter : Node
    {
        public string ValueType { get; set; }
        public string DesiredView { get; set; }
        public object DefaultValue { get; set; }
        public string Suffix { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsOperative { get; set; }
        public string UniqueId { get; set; }
        public NodeCommunication Communication { get; set; }
        public ValueValidator Validator { get; set; }
        public List<NodeAttribute> Attributes { get; set; } = new List<NodeAttribute>();
    }
}

namespace Jalmenex.CommonConfiguration.Services
{
    public abstract class BaseService
    {
    }

    public class FirmwarePr200Service : BaseService
    {
        public string FirmwareInfoFileName { get; set; }
    }
}

namespace Jalmenex.CommonConfiguration.NodeOptions
{
    public abstract class NodeOption
    {
    }

    public class OnlineCheckOption : NodeOption
    {
    }

    public class ConflictCheckOption : NodeOption
    {
    }

    public class TimeServiceOption : NodeOption
    {
    }

    public class DeviceInfoOption : NodeOption
    {
    }

    public class AttributesOption : NodeOption
    {
    }

    public class VersionInfoOption : NodeOption
    {
    }

    public class RebootOption : NodeOption
    {
    }

    public class AutoDiscoverDeviceOption : NodeOption
    {
    }

    public class SaveConfigServiceOption : NodeOption
    {
        public int Order { get; set; }
    }

    public class ExternalIdOption : NodeOption
    {
        public string Id { get; set; }
    }
}

namespace Jalmenex.CommonConfiguration.NodeAttributes
{
    public abstract class NodeAttribute
    {
    }

    /// <summary>A flag kept in one bit of a Modbus holding register.</summary>
    public class BooleanAttribute : NodeAttribute
    {
        public string Name { get; set; }
        public ushort ModbusRegister { get; set; }
        public byte BitIndex { get; set; }
    }
}

namespace Jalmenex.CommonConfiguration.ValueValidators
{
    public abstract class ValueValidator
    {
    }

    public class RangeValidator<T> : ValueValidator
    {
        public T Min { get; set; }
        public T Max { get; set; }
    }

    public class LinkedValueValidator<T> : ValueValidator
    {
    }

    public class StringLengthValidator : ValueValidator
    {
        public int MaxLength { get; set; }
    }
}

namespace Jalmenex.CommonConfiguration.DataTypes
{
    public class FixPoint
    {
        public long Value { get; set; }
        public int PointPosition { get; set; }
    }

    public class Enumeration
    {
        public List<EnumerationValue> Values { get; set; } = new List<EnumerationValue>();
    }

    public class EnumerationValue
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
