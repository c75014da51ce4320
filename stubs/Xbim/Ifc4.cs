// Stand-in for the IFC4 schema of Xbim Essentials: the Xbim.Ifc4.Interfaces contracts and the IFC4
// entity classes and value types the program reads. The stand-in never makes an entity: these
// types only give the program's queries their shape, over models that hold none.
using System;
using System.Collections.Generic;
using System.Globalization;
using Xbim.Common;

namespace Xbim.Ifc4.Interfaces
{
    using Xbim.Ifc4.MeasureResource;
    using Xbim.Ifc4.UtilityResource;

    public enum IfcUnitEnum
    {
        AREAUNIT,
        LENGTHUNIT,
        MASSUNIT,
        TIMEUNIT,
        VOLUMEUNIT,
    }

    /// <summary>A value of a property, with the .NET type it holds.</summary>
    public interface IIfcValue
    {
        Type UnderlyingSystemType { get; }
    }

    public interface IIfcRoot : IPersistEntity
    {
        IfcGloballyUniqueId GlobalId { get; }
        IfcLabel? Name { get; }
    }

    public interface IIfcObjectDefinition : IIfcRoot
    {
        IEnumerable<IIfcRelAssociates> HasAssociations { get; }
    }

    public interface IIfcObject : IIfcObjectDefinition
    {
        IEnumerable<IIfcRelDefinesByProperties> IsDefinedBy { get; }
        IEnumerable<IIfcRelDefinesByType> IsTypedBy { get; }
    }

    public interface IIfcElement : IIfcObject { }

    public interface IIfcElementAssembly : IIfcElement { }

    public interface IIfcProject : IIfcObjectDefinition { }

    public interface IIfcTypeObject : IIfcObjectDefinition
    {
        IEnumerable<IIfcPropertySetDefinition> HasPropertySets { get; }
    }

    public interface IIfcBuildingElementProxyType : IIfcTypeObject { }

    public interface IIfcRelAssociates : IIfcRoot { }

    public interface IIfcRelAssociatesClassification : IIfcRelAssociates { }

    public interface IIfcRelDefinesByProperties : IIfcRoot
    {
        IPersistEntity RelatingPropertyDefinition { get; }
    }

    public interface IIfcRelDefinesByType : IIfcRoot
    {
        IIfcTypeObject RelatingType { get; }
    }

    public interface IIfcPropertySetDefinition : IIfcRoot { }

    public interface IIfcPropertySet : IIfcPropertySetDefinition
    {
        IReadOnlyList<IIfcProperty> HasProperties { get; }
    }

    public interface IIfcElementQuantity : IIfcPropertySetDefinition
    {
        IEnumerable<IIfcPhysicalQuantity> Quantities { get; }
    }

    public interface IIfcProperty : IPersistEntity
    {
        IfcIdentifier Name { get; }
    }

    public interface IIfcPropertySingleValue : IIfcProperty
    {
        IIfcValue NominalValue { get; }
        IIfcUnit Unit { get; }
    }

    public interface IIfcComplexProperty : IIfcProperty
    {
        IEnumerable<IIfcProperty> HasProperties { get; }
    }

    public interface IIfcPhysicalQuantity : IPersistEntity
    {
        IfcLabel Name { get; }
    }

    public interface IIfcPhysicalSimpleQuantity : IIfcPhysicalQuantity
    {
        IIfcNamedUnit Unit { get; }
    }

    public interface IIfcQuantityLength : IIfcPhysicalSimpleQuantity { double LengthValue { get; } }

    public interface IIfcQuantityArea : IIfcPhysicalSimpleQuantity { double AreaValue { get; } }

    public interface IIfcQuantityWeight : IIfcPhysicalSimpleQuantity { double WeightValue { get; } }

    public interface IIfcQuantityTime : IIfcPhysicalSimpleQuantity { double TimeValue { get; } }

    public interface IIfcQuantityVolume : IIfcPhysicalSimpleQuantity { double VolumeValue { get; } }

    public interface IIfcQuantityCount : IIfcPhysicalSimpleQuantity { double CountValue { get; } }

    public interface IIfcUnit
    {
        string FullName { get; }
    }

    public interface IIfcNamedUnit : IIfcUnit
    {
        IfcUnitEnum UnitType { get; }
        string Symbol { get; }
    }

    public interface IIfcUnitAssignment : IPersistEntity
    {
        IEnumerable<IIfcUnit> Units { get; }
    }

    public interface IIfcMaterial : IPersistEntity
    {
        IfcLabel Name { get; }
    }

    public interface IIfcMaterialList : IPersistEntity
    {
        IEnumerable<IIfcMaterial> Materials { get; }
    }

    public interface IIfcMaterialLayer : IPersistEntity
    {
        IIfcMaterial Material { get; }
    }

    public interface IIfcMaterialLayerSet : IPersistEntity
    {
        IEnumerable<IIfcMaterialLayer> MaterialLayers { get; }
    }

    public interface IIfcMaterialLayerSetUsage : IPersistEntity
    {
        IIfcMaterialLayerSet ForLayerSet { get; }
    }

    public interface IIfcMaterialConstituent : IPersistEntity
    {
        IIfcMaterial Material { get; }
    }

    public interface IIfcMaterialConstituentSet : IPersistEntity
    {
        IEnumerable<IIfcMaterialConstituent> MaterialConstituents { get; }
    }

    public interface IIfcMaterialProfile : IPersistEntity
    {
        IIfcMaterial Material { get; }
    }

    public interface IIfcMaterialProfileSet : IPersistEntity
    {
        IEnumerable<IIfcMaterialProfile> MaterialProfiles { get; }
    }

    public interface IIfcClassification : IPersistEntity
    {
        IfcLabel Name { get; }
        IfcLabel? Edition { get; }
        IfcDate? EditionDate { get; }
    }

    public interface IIfcClassificationReference : IPersistEntity
    {
        IfcIdentifier? Identification { get; }
        IfcLabel? Name { get; }
        IfcText? Description { get; }
        IPersistEntity ReferencedSource { get; }
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    using Xbim.Ifc4.Interfaces;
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
    /// <summary>A descriptive text.</summary>
    public struct IfcText
    {
        private readonly string value;
        public IfcText(string value) { this.value = value; }
        public static implicit operator IfcText(string value) => new IfcText(value);
        public static implicit operator string(IfcText v) => v.value;
        public static bool operator ==(IfcText a, IfcText b) => a.value == b.value;
        public static bool operator !=(IfcText a, IfcText b) => a.value != b.value;
        public override bool Equals(object obj) => obj is IfcText other && other.value == value;
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => value;
    }

    /// <summary>A calendar date, as ISO 8601 text.</summary>
    public struct IfcDate
    {
        private readonly string value;
        public IfcDate(string value) { this.value = value; }
        public static explicit operator DateTime(IfcDate date) => DateTime.Parse(date.value, CultureInfo.InvariantCulture);
        public override string ToString() => value;
    }

    public struct IfcLengthMeasure
    {
        public IfcLengthMeasure(double value) { Value = value; }
        public double Value { get; }
    }

    /// <summary>An amount of money; text converts in the current culture, as the program's values are kept.</summary>
    public struct IfcMonetaryMeasure
    {
        public IfcMonetaryMeasure(double value) { Value = value; }
        public double Value { get; }
        public static implicit operator IfcMonetaryMeasure(double value) => new IfcMonetaryMeasure(value);
        public static explicit operator IfcMonetaryMeasure(string value) => new IfcMonetaryMeasure(double.Parse(value));
        public static implicit operator string(IfcMonetaryMeasure measure) => measure.ToString();
        public static IfcMonetaryMeasure operator +(IfcMonetaryMeasure a, IfcMonetaryMeasure b) => new IfcMonetaryMeasure(a.Value + b.Value);
        public override string ToString() => Value.ToString();
    }

    public abstract class IfcSIUnit : PersistEntity
    {
        public string Symbol { get; }
    }

    public abstract class IfcUnitAssignment : PersistEntity
    {
        public IIfcNamedUnit LengthUnit { get; }
        public IIfcNamedUnit VolumeUnit { get; }
    }
}

namespace Xbim.Ifc4.UtilityResource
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

namespace Xbim.Ifc4.Kernel
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;
    using Xbim.Ifc4.PropertyResource;
    using Xbim.Ifc4.UtilityResource;

    public abstract class IfcRoot : PersistEntity
    {
        public IfcGloballyUniqueId GlobalId { get; }
        public IfcLabel? Name { get; }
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
        public IfcLabel? ObjectType { get; }
        public IEnumerable<IfcRelDefinesByProperties> IsDefinedBy { get; }
        public IEnumerable<IfcRelDefinesByType> IsTypedBy { get; }
        public IEnumerable<IIfcPropertySet> PropertySets { get; }
    }

    public abstract class IfcTypeObject : IfcObjectDefinition
    {
        public IEnumerable<IfcPropertySetDefinition> HasPropertySets { get; }
    }

    public abstract class IfcPropertySetDefinition : IfcRoot
    {
        public IEnumerable<IPersistEntity> PropertySetDefinitions { get; }
    }

    public abstract class IfcPropertySet : IfcPropertySetDefinition
    {
        public IEnumerable<IfcProperty> HasProperties { get; }
    }

    public abstract class IfcRelAssociates : IfcRoot { }

    public abstract class IfcRelAssociatesClassification : IfcRelAssociates
    {
        public IPersistEntity RelatingClassification { get; }
    }

    public abstract class IfcRelDefinesByType : IfcRoot
    {
        public IfcTypeObject RelatingType { get; }
    }

    public abstract class IfcRelDefinesByProperties : IfcRoot
    {
        public IPersistEntity RelatingPropertyDefinition { get; }
    }

    public abstract class IfcRelAggregates : IfcRoot
    {
        public IEnumerable<IfcObjectDefinition> RelatedObjects { get; }
    }
}

namespace Xbim.Ifc4.PropertyResource
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;

    public abstract class IfcProperty : PersistEntity
    {
        public IfcIdentifier Name { get; }
    }

    public abstract class IfcPropertySingleValue : IfcProperty
    {
        public IIfcValue NominalValue { get; }
    }
}

namespace Xbim.Ifc4.MaterialResource
{
    using Xbim.Ifc4.MeasureResource;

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

namespace Xbim.Ifc4.ExternalReferenceResource
{
    using Xbim.Ifc4.MeasureResource;

    public abstract class IfcExternalReference : PersistEntity
    {
        public IfcIdentifier? Identification { get; }
        public IfcLabel? Name { get; }
        public IfcLabel? Location { get; }
    }

    public abstract class IfcClassificationReference : IfcExternalReference
    {
        public IPersistEntity ReferencedSource { get; }
        public IfcText? Description { get; }
    }

    public abstract class IfcClassification : PersistEntity
    {
        public IfcLabel Name { get; }
        public IfcDate? EditionDate { get; }
        public IfcLabel? Source { get; }
    }
}

namespace Xbim.Ifc4.ProductExtension
{
    using Xbim.Ifc4.Kernel;
    using Xbim.Ifc4.MeasureResource;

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

