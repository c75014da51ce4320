// Stand-in for the IFC2x3 schema of Xbim Essentials, in the program's spelling: the early
// Xbim.Ifc2x3.Interfaces contracts and the IFC2x3 entity classes and value types it reads. The
// stand-in never makes an entity: these types only give the program's queries their shape.
using System;
using System.Collections.Generic;
using Xbim.Common;

namespace Xbim.Ifc2x3.Interfaces
{
    using Xbim.Ifc2x3.Kernel;
    using Xbim.Ifc2x3.MeasureResource;
    using Xbim.Ifc2x3.PropertyResource;

    public interface IIfcObject : IPersistEntity { }

    public interface IIfcTypeObject : IPersistEntity
    {
        IEnumerable<IfcPropertySetDefinition> HasPropertySets { get; }
    }

    public interface IIfcPropertySet : IPersistEntity
    {
        IfcLabel? Name { get; }
        IEnumerable<IfcProperty> HasProperties { get; }
    }

    public interface IIfcElementQuantity : IPersistEntity
    {
        IfcLabel? Name { get; }
        IEnumerable<IPersistEntity> Quantities { get; }
    }

    public interface IIfcPropertySingleValue : IPersistEntity
    {
        IfcIdentifier Name { get; }
        IfcValue NominalValue { get; }
    }

    public interface IIfcComplexProperty : IPersistEntity
    {
        IfcIdentifier Name { get; }
        IEnumerable<IfcProperty> HasProperties { get; }
    }

    public interface IIfcPhysicalSimpleQuantity : IPersistEntity
    {
        IfcLabel Name { get; }
        IIfcNamedUnit Unit { get; }
    }

    public interface IIfcQuantityLength : IIfcPhysicalSimpleQuantity { double LengthValue { get; } }

    public interface IIfcQuantityArea : IIfcPhysicalSimpleQuantity { double AreaValue { get; } }

    public interface IIfcQuantityWeight : IIfcPhysicalSimpleQuantity { double WeightValue { get; } }

    public interface IIfcQuantityTime : IIfcPhysicalSimpleQuantity { double TimeValue { get; } }

    public interface IIfcQuantityVolume : IIfcPhysicalSimpleQuantity { double VolumeValue { get; } }

    public interface IIfcQuantityCount : IIfcPhysicalSimpleQuantity { double CountValue { get; } }

    public interface IIfcNamedUnit : IPersistEntity
    {
        Xbim.Ifc4.Interfaces.IfcUnitEnum UnitType { get; }
    }

    public interface IIfcUnitAssignment : IPersistEntity
    {
        IEnumerable<IPersistEntity> Units { get; }
    }
}

namespace Xbim.Ifc2x3.MeasureResource
{
    /// <summary>A value of a property, with the .NET type it holds.</summary>
    public interface IfcValue
    {
        Type UnderlyingSystemType { get; }
    }
    /// <summary>A label text.</summary>
    public struct IfcLabel
    {
        private readonly string value;
        public IfcLabel(string value) { this.value = value; }
        public static implicit operator IfcLabel(string value) => new IfcLabel(value);
        public static implicit operator string(IfcLabel v) => v.value;
        public static bool operator ==(IfcLabel a, IfcLabel b) => a.value == b.value;
        public static bool operator !=(IfcLabel a, IfcLabel b) => a.value != b.value;
        public override bool Equals(object obj) => obj is IfcLabel other && other.value == value;
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => value;
    }
    /// <summary>An identifier text.</summary>
    public struct IfcIdentifier
    {
        private readonly string value;
        public IfcIdentifier(string value) { this.value = value; }
        public static implicit operator IfcIdentifier(string value) => new IfcIdentifier(value);
        public static implicit operator string(IfcIdentifier v) => v.value;
        public static bool operator ==(IfcIdentifier a, IfcIdentifier b) => a.value == b.value;
        public static bool operator !=(IfcIdentifier a, IfcIdentifier b) => a.value != b.value;
        public override bool Equals(object obj) => obj is IfcIdentifier other && other.value == value;
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => value;
    }

    public struct IfcLengthMeasure
    {
        public IfcLengthMeasure(double value) { Value = value; }
        public double Value { get; }
    }

    public abstract class IfcUnitAssignment : PersistEntity
    {
        public Xbim.Ifc4.Interfaces.IIfcNamedUnit LengthUnit { get; }
        public Xbim.Ifc4.Interfaces.IIfcNamedUnit VolumeUnit { get; }
    }
}

namespace Xbim.Ifc2x3.UtilityResource
{
    /// <summary>A globally unique id (22 characters in IFC's base-64 form).</summary>
    public struct IfcGloballyUniqueId
    {
        private readonly string value;
        public IfcGloballyUniqueId(string value) { this.value = value; }
        public static implicit operator IfcGloballyUniqueId(string value) => new IfcGloballyUniqueId(value);
        public static implicit operator string(IfcGloballyUniqueId v) => v.value;
        public static bool operator ==(IfcGloballyUniqueId a, IfcGloballyUniqueId b) => a.value == b.value;
        public static bool operator !=(IfcGloballyUniqueId a, IfcGloballyUniqueId b) => a.value != b.value;
        public override bool Equals(object obj) => obj is IfcGloballyUniqueId other && other.value == value;
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => value;
    }
}

namespace Xbim.Ifc2x3.Kernel
{
    using Xbim.Ifc2x3.MeasureResource;
    using Xbim.Ifc2x3.PropertyResource;
    using Xbim.Ifc2x3.UtilityResource;

    public abstract class IfcRoot : PersistEntity
    {
        public IfcGloballyUniqueId GlobalId { get; }
        public IfcLabel? Name { get; }
        public string FriendlyName { get; }
    }

    public abstract class IfcObjectDefinition : IfcRoot
    {
        public IEnumerable<IfcRelAssociates> HasAssociations { get; }
        public IEnumerable<IfcRelAggregates> IsDecomposedBy { get; }
        /// <summary>The material, material list, layer set, layer set usage or layer associated with the object.</summary>
        public IPersistEntity Material { get; }
    }

    public abstract class IfcObject : IfcObjectDefinition
    {
        public IfcTypeObject IsTypedBy { get; }
        public IEnumerable<IfcRelDefines> IsDefinedBy { get; }
        public IEnumerable<IfcRelDefinesByProperties> IsDefinedByProperties { get; }
        public IEnumerable<Interfaces.IIfcPropertySet> PropertySets { get; }
        public IEnumerable<Interfaces.IIfcElementQuantity> ElementQuantities { get; }
    }

    public abstract class IfcTypeObject : IfcObjectDefinition
    {
        public IEnumerable<IfcPropertySetDefinition> HasPropertySets { get; }
        public IEnumerable<Xbim.Ifc4.Interfaces.IIfcPropertySet> PropertySets { get; }
    }

    public abstract class IfcPropertySetDefinition : IfcRoot { }

    public abstract class IfcPropertySet : IfcPropertySetDefinition, Interfaces.IIfcPropertySet
    {
        public IEnumerable<IfcProperty> HasProperties { get; }
    }

    public abstract class IfcRelAssociates : IfcRoot { }

    public abstract class IfcRelAssociatesClassification : IfcRelAssociates
    {
        public IPersistEntity RelatingClassification { get; }
    }

    public abstract class IfcRelDefines : IfcRoot { }

    public abstract class IfcRelDefinesByType : IfcRelDefines
    {
        public IfcTypeObject RelatingType { get; }
    }

    public abstract class IfcRelDefinesByProperties : IfcRelDefines
    {
        public IfcPropertySetDefinition RelatingPropertyDefinition { get; }
    }

    public abstract class IfcRelAggregates : IfcRoot
    {
        public IEnumerable<IfcObjectDefinition> RelatedObjects { get; }
    }
}

namespace Xbim.Ifc2x3.PropertyResource
{
    using Xbim.Ifc2x3.MeasureResource;

    public abstract class IfcProperty : PersistEntity
    {
        public IfcIdentifier Name { get; }
    }

    public abstract class IfcPropertySingleValue : IfcProperty
    {
        public IfcValue NominalValue { get; }
        public IPersistEntity Unit { get; }
    }
}

namespace Xbim.Ifc2x3.MaterialResource
{
    using Xbim.Ifc2x3.MeasureResource;

    public abstract class IfcMaterial : PersistEntity
    {
        public IfcLabel Name { get; }
    }

    public abstract class IfcMaterialList : PersistEntity
    {
        public IEnumerable<IfcMaterial> Materials { get; }
    }

    public abstract class IfcMaterialLayer : PersistEntity
    {
        public IfcMaterial Material { get; }
        public IfcMaterialLayerSet ToMaterialLayerSet { get; }
    }

    public abstract class IfcMaterialLayerSet : PersistEntity
    {
        public IEnumerable<IfcMaterialLayer> MaterialLayers { get; }
    }

    public abstract class IfcMaterialLayerSetUsage : PersistEntity
    {
        public IfcMaterialLayerSet ForLayerSet { get; }
    }
}

namespace Xbim.Ifc2x3.ExternalReferenceResource
{
    using Xbim.Ifc2x3.MeasureResource;

    public abstract class IfcExternalReference : PersistEntity
    {
        public IfcIdentifier? ItemReference { get; }
        public IfcLabel? Name { get; }
        public IfcLabel? Location { get; }
    }

    public abstract class IfcClassificationReference : IfcExternalReference
    {
        public IPersistEntity ReferencedSource { get; }
    }

    public abstract class IfcClassification : PersistEntity
    {
        public IfcLabel Name { get; }
        public IPersistEntity EditionDate { get; }
        public IfcLabel Source { get; }
    }
}

namespace Xbim.Ifc2x3.ProductExtension
{
    using Xbim.Ifc2x3.Kernel;
    using Xbim.Ifc2x3.MeasureResource;

    public abstract class IfcElement : IfcObject
    {
        public IfcIdentifier? Tag { get; }
    }

    public abstract class IfcElementAssembly : IfcElement { }

    public abstract class IfcBuildingStorey : IfcObject
    {
        public IfcLengthMeasure? Elevation { get; }
    }
}

