// Stand-in for the IFC2x3 schema of Xbim Essentials, in the program's spelling: the early
// Xbim.Ifc2x3.Interfaces contracts and the IFC2x3 entity classes and value types it reads. The
// store makes an entity of each instance of these classes in an IFC2X3 file; a class reads its
// attributes by their position in the schema, the relationships fill the inverse members, and
// each class also answers through the Xbim.Ifc4.Interfaces contracts, as Xbim's do.
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Only the .NET type is offered here; in Xbim, IfcValue is an express value type that also
        /// gives the held value through a Value member.
        /// </summary>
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

    /// <summary>
    /// This stub only holds the number; Xbim's IfcLengthMeasure also converts implicitly to and
    /// from double, so code that relies on that conversion will not compile against this struct.
    /// </summary>
    public struct IfcLengthMeasure
    {
        public IfcLengthMeasure(double value) { Value = value; }
        public double Value { get; }
    }

    /// <summary>A unit of a kind (IfcNamedUnit): Dimensions, UnitType.</summary>
    public abstract class IfcNamedUnit : PersistEntity, Interfaces.IIfcNamedUnit, Xbim.Ifc4.Interfaces.IIfcNamedUnit, IUnitConversion
    {
        /// <summary>
        /// UnitType here is the IFC4 enum, parsed from the name of attribute 1, whereas Xbim's
        /// IFC2x3 IfcNamedUnit gives the IFC2x3 IfcUnitEnum; a missing value or a name the IFC4
        /// enum lacks comes back as USERDEFINED.
        /// </summary>
        public Xbim.Ifc4.Interfaces.IfcUnitEnum UnitType => Enum.TryParse(EnumName(1), out Xbim.Ifc4.Interfaces.IfcUnitEnum t) ? t : Xbim.Ifc4.Interfaces.IfcUnitEnum.USERDEFINED;
        public abstract string Symbol { get; }
        public abstract string FullName { get; }
        double IUnitConversion.SiFactor => SiFactor;
        internal abstract double SiFactor { get; }
    }

    /// <summary>IfcSIUnit: Dimensions, UnitType, Prefix, Name.</summary>
    public class IfcSIUnit : IfcNamedUnit
    {
        public override string Symbol => SiUnits.Symbol(EnumName(2), EnumName(3));
        public override string FullName => SiUnits.FullName(EnumName(2), EnumName(3));
        internal override double SiFactor => SiUnits.Factor(EnumName(2), EnumName(3));
    }

    /// <summary>IfcConversionBasedUnit: Dimensions, UnitType, Name, ConversionFactor (a measure with unit).</summary>
    public class IfcConversionBasedUnit : IfcNamedUnit
    {
        public override string Symbol => Text(2);
        public override string FullName => Text(2);
        internal override double SiFactor
        {
            get
            {
                var factor = Ref<IfcMeasureWithUnit>(3);
                return (factor?.Number(0) ?? 1) * ((factor?.Attr(1) as IUnitConversion)?.SiFactor ?? 1);
            }
        }
    }

    /// <summary>IfcMeasureWithUnit: ValueComponent, UnitComponent.</summary>
    public class IfcMeasureWithUnit : PersistEntity { }

    /// <summary>IfcUnitAssignment: Units.</summary>
    public class IfcUnitAssignment : PersistEntity, Interfaces.IIfcUnitAssignment, Xbim.Ifc4.Interfaces.IIfcUnitAssignment
    {
        public IEnumerable<IPersistEntity> Units => Refs<IPersistEntity>(0);
        IEnumerable<Xbim.Ifc4.Interfaces.IIfcUnit> Xbim.Ifc4.Interfaces.IIfcUnitAssignment.Units => Refs<Xbim.Ifc4.Interfaces.IIfcUnit>(0);
        public Xbim.Ifc4.Interfaces.IIfcNamedUnit LengthUnit => Units.OfType<Xbim.Ifc4.Interfaces.IIfcNamedUnit>().FirstOrDefault(u => u.UnitType == Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);
        public Xbim.Ifc4.Interfaces.IIfcNamedUnit VolumeUnit => Units.OfType<Xbim.Ifc4.Interfaces.IIfcNamedUnit>().FirstOrDefault(u => u.UnitType == Xbim.Ifc4.Interfaces.IfcUnitEnum.VOLUMEUNIT);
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

namespace Xbim.Ifc2x3.DateTimeResource
{
    /// <summary>IfcCalendarDate: DayComponent, MonthComponent, YearComponent; shown as yyyy-MM-dd.</summary>
    public class IfcCalendarDate : PersistEntity
    {
        public override string ToString() =>
            $"{(int)(Number(2) ?? 1):0000}-{(int)(Number(1) ?? 1):00}-{(int)(Number(0) ?? 1):00}";
    }
}

namespace Xbim.Ifc2x3.Kernel
{
    using Xbim.Ifc2x3.MeasureResource;
    using Xbim.Ifc2x3.PropertyResource;
    using Xbim.Ifc2x3.UtilityResource;
    using I4 = Xbim.Ifc4.Interfaces;

    /// <summary>IfcRoot: GlobalId, OwnerHistory, Name, Description.</summary>
    public abstract class IfcRoot : PersistEntity, I4.IIfcRoot
    {
        public IfcGloballyUniqueId GlobalId => new IfcGloballyUniqueId(Text(0));
        Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId I4.IIfcRoot.GlobalId => new Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId(Text(0));
        public IfcLabel? Name => Text(2) is string s ? new IfcLabel(s) : (IfcLabel?)null;
        Xbim.Ifc4.MeasureResource.IfcLabel? I4.IIfcRoot.Name => Text(2) is string s ? new Xbim.Ifc4.MeasureResource.IfcLabel(s) : (Xbim.Ifc4.MeasureResource.IfcLabel?)null;

        /// <summary>The name, or the class name (e.g. IfcWallType) when there is none.</summary>
        public string FriendlyName => string.IsNullOrEmpty(Text(2)) ? GetType().Name : Text(2);
    }

    public abstract class IfcObjectDefinition : IfcRoot, I4.IIfcObjectDefinition
    {
        internal readonly List<IfcRelAssociates> hasAssociations = new List<IfcRelAssociates>();
        internal readonly List<IfcRelAggregates> isDecomposedBy = new List<IfcRelAggregates>();

        public IEnumerable<IfcRelAssociates> HasAssociations => hasAssociations;
        IEnumerable<I4.IIfcRelAssociates> I4.IIfcObjectDefinition.HasAssociations => hasAssociations;
        public IEnumerable<IfcRelAggregates> IsDecomposedBy => isDecomposedBy;

        /// <summary>The material, material list, layer set, layer set usage or layer associated with the object: the RelatingMaterial of its first IfcRelAssociatesMaterial.</summary>
        public IPersistEntity Material => hasAssociations.OfType<ProductExtension.IfcRelAssociatesMaterial>().FirstOrDefault()?.RelatingMaterial;

        internal override IEnumerable<PersistEntity> TreeChildren => isDecomposedBy.SelectMany(r => r.RelatedObjects);
    }

    /// <summary>IfcObject: IfcRoot's four, ObjectType.</summary>
    public abstract class IfcObject : IfcObjectDefinition, Interfaces.IIfcObject, I4.IIfcObject
    {
        internal readonly List<IfcRelDefines> isDefinedBy = new List<IfcRelDefines>();

        /// <summary>The type of the first IfcRelDefinesByType relating the object, or null.</summary>
        public IfcTypeObject IsTypedBy => isDefinedBy.OfType<IfcRelDefinesByType>().FirstOrDefault()?.RelatingType;
        public IEnumerable<IfcRelDefines> IsDefinedBy => isDefinedBy;
        public IEnumerable<IfcRelDefinesByProperties> IsDefinedByProperties => isDefinedBy.OfType<IfcRelDefinesByProperties>();
        public IEnumerable<Interfaces.IIfcPropertySet> PropertySets => IsDefinedByProperties.Select(r => r.RelatingPropertyDefinition).OfType<Interfaces.IIfcPropertySet>();
        public IEnumerable<Interfaces.IIfcElementQuantity> ElementQuantities => IsDefinedByProperties.Select(r => r.RelatingPropertyDefinition).OfType<Interfaces.IIfcElementQuantity>();
        IEnumerable<I4.IIfcRelDefinesByProperties> I4.IIfcObject.IsDefinedBy => IsDefinedByProperties;
        IEnumerable<I4.IIfcRelDefinesByType> I4.IIfcObject.IsTypedBy => isDefinedBy.OfType<IfcRelDefinesByType>();
    }

    /// <summary>IfcProduct: IfcObject's five, ObjectPlacement, Representation.</summary>
    public abstract class IfcProduct : IfcObject { }

    /// <summary>IfcProject: IfcObject's five, LongName, Phase, RepresentationContexts, UnitsInContext.</summary>
    public class IfcProject : IfcObject, I4.IIfcProject { }

    public class IfcProxy : IfcProduct { }

    /// <summary>IfcTypeObject: IfcRoot's four, ApplicableOccurrence, HasPropertySets.</summary>
    public class IfcTypeObject : IfcObjectDefinition, Interfaces.IIfcTypeObject, I4.IIfcTypeObject
    {
        public IEnumerable<IfcPropertySetDefinition> HasPropertySets => Refs<IfcPropertySetDefinition>(5);
        IEnumerable<I4.IIfcPropertySetDefinition> I4.IIfcTypeObject.HasPropertySets => HasPropertySets;
        public IEnumerable<I4.IIfcPropertySet> PropertySets => HasPropertySets.OfType<I4.IIfcPropertySet>();
    }

    /// <summary>IfcTypeProduct: IfcTypeObject's six, RepresentationMaps, Tag.</summary>
    public class IfcTypeProduct : IfcTypeObject { }

    public abstract class IfcPropertySetDefinition : IfcRoot, I4.IIfcPropertySetDefinition { }

    /// <summary>IfcPropertySet: IfcRoot's four, HasProperties.</summary>
    public class IfcPropertySet : IfcPropertySetDefinition, Interfaces.IIfcPropertySet, I4.IIfcPropertySet
    {
        public IEnumerable<IfcProperty> HasProperties => Refs<IfcProperty>(4);
        IReadOnlyList<I4.IIfcProperty> I4.IIfcPropertySet.HasProperties => Refs<I4.IIfcProperty>(4).ToList();
    }

    /// <summary>IfcRelAssociates: IfcRoot's four, RelatedObjects.</summary>
    public abstract class IfcRelAssociates : IfcRoot, I4.IIfcRelAssociates
    {
        internal override void Link()
        {
            foreach (var o in Refs<IfcObjectDefinition>(4)) o.hasAssociations.Add(this);
        }
    }

    /// <summary>IfcRelAssociatesClassification: IfcRelAssociates' five, RelatingClassification.</summary>
    public class IfcRelAssociatesClassification : IfcRelAssociates, I4.IIfcRelAssociatesClassification
    {
        public IPersistEntity RelatingClassification => Ref<IPersistEntity>(5);
    }

    /// <summary>IfcRelDefines: IfcRoot's four, RelatedObjects.</summary>
    public abstract class IfcRelDefines : IfcRoot
    {
        internal override void Link()
        {
            foreach (var o in Refs<IfcObject>(4)) o.isDefinedBy.Add(this);
        }
    }

    /// <summary>IfcRelDefinesByType: IfcRelDefines' five, RelatingType.</summary>
    public class IfcRelDefinesByType : IfcRelDefines, I4.IIfcRelDefinesByType
    {
        public IfcTypeObject RelatingType => Ref<IfcTypeObject>(5);
        I4.IIfcTypeObject I4.IIfcRelDefinesByType.RelatingType => RelatingType;
    }

    /// <summary>IfcRelDefinesByProperties: IfcRelDefines' five, RelatingPropertyDefinition.</summary>
    public class IfcRelDefinesByProperties : IfcRelDefines, I4.IIfcRelDefinesByProperties
    {
        public IfcPropertySetDefinition RelatingPropertyDefinition => Ref<IfcPropertySetDefinition>(5);
        IPersistEntity I4.IIfcRelDefinesByProperties.RelatingPropertyDefinition => RelatingPropertyDefinition;
    }

    /// <summary>IfcRelAggregates: IfcRoot's four, RelatingObject, RelatedObjects.</summary>
    public class IfcRelAggregates : IfcRoot
    {
        public IEnumerable<IfcObjectDefinition> RelatedObjects => Refs<IfcObjectDefinition>(5);

        internal override void Link() => Ref<IfcObjectDefinition>(4)?.isDecomposedBy.Add(this);
    }
}

namespace Xbim.Ifc2x3.PropertyResource
{
    using Xbim.Ifc2x3.MeasureResource;
    using I4 = Xbim.Ifc4.Interfaces;

    /// <summary>IfcProperty: Name, Description.</summary>
    public abstract class IfcProperty : PersistEntity, I4.IIfcProperty
    {
        public IfcIdentifier Name => new IfcIdentifier(Text(0));
        Xbim.Ifc4.MeasureResource.IfcIdentifier I4.IIfcProperty.Name => new Xbim.Ifc4.MeasureResource.IfcIdentifier(Text(0));
    }

    /// <summary>IfcPropertySingleValue: Name, Description, NominalValue, Unit.</summary>
    public class IfcPropertySingleValue : IfcProperty, Interfaces.IIfcPropertySingleValue, I4.IIfcPropertySingleValue
    {
        public IfcValue NominalValue => Attr(2) as IfcValue;
        I4.IIfcValue I4.IIfcPropertySingleValue.NominalValue => Attr(2) as I4.IIfcValue;
        public IPersistEntity Unit => Ref<IPersistEntity>(3);
        I4.IIfcUnit I4.IIfcPropertySingleValue.Unit => Ref<I4.IIfcUnit>(3);
    }

    /// <summary>IfcComplexProperty: Name, Description, UsageName, HasProperties.</summary>
    public class IfcComplexProperty : IfcProperty, Interfaces.IIfcComplexProperty, I4.IIfcComplexProperty
    {
        public IEnumerable<IfcProperty> HasProperties => Refs<IfcProperty>(3);
        IEnumerable<I4.IIfcProperty> I4.IIfcComplexProperty.HasProperties => HasProperties;
    }
}

namespace Xbim.Ifc2x3.QuantityResource
{
    using Xbim.Ifc2x3.MeasureResource;
    using I4 = Xbim.Ifc4.Interfaces;

    /// <summary>IfcPhysicalSimpleQuantity: Name, Description, Unit, then the value.</summary>
    public abstract class IfcPhysicalSimpleQuantity : PersistEntity, Interfaces.IIfcPhysicalSimpleQuantity, I4.IIfcPhysicalSimpleQuantity
    {
        public IfcLabel Name => new IfcLabel(Text(0));
        Xbim.Ifc4.MeasureResource.IfcLabel I4.IIfcPhysicalQuantity.Name => new Xbim.Ifc4.MeasureResource.IfcLabel(Text(0));
        public Interfaces.IIfcNamedUnit Unit => Ref<Interfaces.IIfcNamedUnit>(2);
        I4.IIfcNamedUnit I4.IIfcPhysicalSimpleQuantity.Unit => Ref<I4.IIfcNamedUnit>(2);
        /// <summary>
        /// All six quantity values come from this one double, with 0 when attribute 3 is missing;
        /// Xbim's LengthValue, AreaValue and the rest are typed measure structs instead.
        /// </summary>
        internal double Value => Number(3) ?? 0;
    }

    public class IfcQuantityLength : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityLength, I4.IIfcQuantityLength { public double LengthValue => Value; }

    public class IfcQuantityArea : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityArea, I4.IIfcQuantityArea { public double AreaValue => Value; }

    public class IfcQuantityVolume : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityVolume, I4.IIfcQuantityVolume { public double VolumeValue => Value; }

    public class IfcQuantityCount : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityCount, I4.IIfcQuantityCount { public double CountValue => Value; }

    public class IfcQuantityWeight : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityWeight, I4.IIfcQuantityWeight { public double WeightValue => Value; }

    public class IfcQuantityTime : IfcPhysicalSimpleQuantity, Interfaces.IIfcQuantityTime, I4.IIfcQuantityTime { public double TimeValue => Value; }
}

namespace Xbim.Ifc2x3.MaterialResource
{
    using Xbim.Ifc2x3.MeasureResource;
    using I4 = Xbim.Ifc4.Interfaces;

    /// <summary>IfcMaterial: Name.</summary>
    public class IfcMaterial : PersistEntity, I4.IIfcMaterial
    {
        public IfcLabel Name => new IfcLabel(Text(0));
        Xbim.Ifc4.MeasureResource.IfcLabel I4.IIfcMaterial.Name => new Xbim.Ifc4.MeasureResource.IfcLabel(Text(0));
    }

    /// <summary>IfcMaterialList: Materials.</summary>
    public class IfcMaterialList : PersistEntity, I4.IIfcMaterialList
    {
        public IEnumerable<IfcMaterial> Materials => Refs<IfcMaterial>(0);
        IEnumerable<I4.IIfcMaterial> I4.IIfcMaterialList.Materials => Materials;
    }

    /// <summary>IfcMaterialLayer: Material, LayerThickness, IsVentilated.</summary>
    public class IfcMaterialLayer : PersistEntity, I4.IIfcMaterialLayer
    {
        public IfcMaterial Material => Ref<IfcMaterial>(0);
        I4.IIfcMaterial I4.IIfcMaterialLayer.Material => Material;
        /// <summary>
        /// Only IfcMaterialLayerSet.Link sets this, so it stays null until that runs, and a layer
        /// listed by several sets keeps the last set linked; Xbim finds the inverse by searching
        /// the model's instances.
        /// </summary>
        public IfcMaterialLayerSet ToMaterialLayerSet { get; internal set; }
    }

    /// <summary>IfcMaterialLayerSet: MaterialLayers, LayerSetName.</summary>
    public class IfcMaterialLayerSet : PersistEntity, I4.IIfcMaterialLayerSet
    {
        public IEnumerable<IfcMaterialLayer> MaterialLayers => Refs<IfcMaterialLayer>(0);
        IEnumerable<I4.IIfcMaterialLayer> I4.IIfcMaterialLayerSet.MaterialLayers => MaterialLayers;

        internal override void Link()
        {
            foreach (var layer in MaterialLayers) layer.ToMaterialLayerSet = this;
        }
    }

    /// <summary>IfcMaterialLayerSetUsage: ForLayerSet, LayerSetDirection, DirectionSense, OffsetFromReferenceLine.</summary>
    public class IfcMaterialLayerSetUsage : PersistEntity, I4.IIfcMaterialLayerSetUsage
    {
        public IfcMaterialLayerSet ForLayerSet => Ref<IfcMaterialLayerSet>(0);
        I4.IIfcMaterialLayerSet I4.IIfcMaterialLayerSetUsage.ForLayerSet => ForLayerSet;
    }
}

namespace Xbim.Ifc2x3.ExternalReferenceResource
{
    using Xbim.Ifc2x3.MeasureResource;
    using I4 = Xbim.Ifc4.Interfaces;
    using M4 = Xbim.Ifc4.MeasureResource;

    /// <summary>IfcExternalReference: Location, ItemReference, Name.</summary>
    public abstract class IfcExternalReference : PersistEntity
    {
        public IfcIdentifier? ItemReference => Text(1) is string s ? new IfcIdentifier(s) : (IfcIdentifier?)null;
        public IfcLabel? Name => Text(2) is string s ? new IfcLabel(s) : (IfcLabel?)null;
        public IfcLabel? Location => Text(0) is string s ? new IfcLabel(s) : (IfcLabel?)null;
    }

    /// <summary>IfcClassificationReference: IfcExternalReference's three, ReferencedSource; its ItemReference is the IFC4 Identification.</summary>
    public class IfcClassificationReference : IfcExternalReference, I4.IIfcClassificationReference
    {
        public IPersistEntity ReferencedSource => Ref<IPersistEntity>(3);
        M4.IfcIdentifier? I4.IIfcClassificationReference.Identification => Text(1) is string s ? new M4.IfcIdentifier(s) : (M4.IfcIdentifier?)null;
        M4.IfcLabel? I4.IIfcClassificationReference.Name => Text(2) is string s ? new M4.IfcLabel(s) : (M4.IfcLabel?)null;
        M4.IfcText? I4.IIfcClassificationReference.Description => null;
    }

    /// <summary>IfcClassification: Source, Edition, EditionDate (an IfcCalendarDate), Name.</summary>
    public class IfcClassification : PersistEntity, I4.IIfcClassification
    {
        public IfcLabel Name => new IfcLabel(Text(3));
        M4.IfcLabel I4.IIfcClassification.Name => new M4.IfcLabel(Text(3));
        M4.IfcLabel? I4.IIfcClassification.Edition => Text(1) is string s ? new M4.IfcLabel(s) : (M4.IfcLabel?)null;
        public IPersistEntity EditionDate => Ref<IPersistEntity>(2);
        M4.IfcDate? I4.IIfcClassification.EditionDate => EditionDate is DateTimeResource.IfcCalendarDate d ? new M4.IfcDate(d.ToString()) : (M4.IfcDate?)null;
        public IfcLabel Source => new IfcLabel(Text(0));
    }
}

namespace Xbim.Ifc2x3.ProductExtension
{
    using Xbim.Ifc2x3.Kernel;
    using Xbim.Ifc2x3.MeasureResource;
    using I4 = Xbim.Ifc4.Interfaces;

    /// <summary>IfcElement: IfcProduct's seven, Tag.</summary>
    public abstract class IfcElement : IfcProduct, I4.IIfcElement
    {
        public IfcIdentifier? Tag => Text(7) is string s ? new IfcIdentifier(s) : (IfcIdentifier?)null;
    }

    public abstract class IfcBuildingElement : IfcElement { }

    public class IfcElementAssembly : IfcElement, I4.IIfcElementAssembly { }

    public class IfcOpeningElement : IfcElement { }

    public class IfcFurnishingElement : IfcElement { }

    public class IfcVirtualElement : IfcElement { }

    public class IfcTransportElement : IfcElement { }

    public class IfcGrid : IfcProduct { }

    public class IfcAnnotation : IfcProduct { }

    /// <summary>IfcSpatialStructureElement: IfcProduct's seven, LongName, CompositionType; contains elements through IfcRelContainedInSpatialStructure.</summary>
    public abstract class IfcSpatialStructureElement : IfcProduct
    {
        internal readonly List<IfcRelContainedInSpatialStructure> containsElements = new List<IfcRelContainedInSpatialStructure>();

        internal override IEnumerable<PersistEntity> TreeChildren => base.TreeChildren.Concat(containsElements.SelectMany(r => r.RelatedElements));
        internal override bool IsSpatial => true;
    }

    public class IfcSite : IfcSpatialStructureElement { }

    public class IfcBuilding : IfcSpatialStructureElement { }

    /// <summary>IfcBuildingStorey: IfcSpatialStructureElement's nine, Elevation.</summary>
    public class IfcBuildingStorey : IfcSpatialStructureElement
    {
        public IfcLengthMeasure? Elevation => Number(9) is double d ? new IfcLengthMeasure(d) : (IfcLengthMeasure?)null;
    }

    public class IfcSpace : IfcSpatialStructureElement { }

    /// <summary>IfcElementQuantity: IfcRoot's four, MethodOfMeasurement, Quantities.</summary>
    public class IfcElementQuantity : IfcPropertySetDefinition, Interfaces.IIfcElementQuantity, I4.IIfcElementQuantity
    {
        public IEnumerable<IPersistEntity> Quantities => Refs<IPersistEntity>(5);
        IEnumerable<I4.IIfcPhysicalQuantity> I4.IIfcElementQuantity.Quantities => Refs<I4.IIfcPhysicalQuantity>(5);
    }

    /// <summary>IfcRelContainedInSpatialStructure: IfcRoot's four, RelatedElements, RelatingStructure.</summary>
    public class IfcRelContainedInSpatialStructure : IfcRoot
    {
        /// <summary>
        /// Internal here, so code outside this assembly cannot read it; in Xbim RelatedElements is
        /// public.
        /// </summary>
        internal IEnumerable<IfcProduct> RelatedElements => Refs<IfcProduct>(4);

        internal override void Link() => Ref<IfcSpatialStructureElement>(5)?.containsElements.Add(this);
    }

    /// <summary>IfcRelAssociatesMaterial: IfcRelAssociates' five, RelatingMaterial.</summary>
    public class IfcRelAssociatesMaterial : IfcRelAssociates
    {
        /// <summary>
        /// Internal here, unlike Xbim, where RelatingMaterial is public; outside code reaches it
        /// only through IfcObjectDefinition.Material.
        /// </summary>
        internal IPersistEntity RelatingMaterial => Ref<IPersistEntity>(5);
    }

    public abstract class IfcElementType : IfcTypeProduct { }
}

// The element and element type classes the files hold, by their IFC2x3 schema: only their class
// tells them apart (the program reads their class name), their attributes are those of IfcElement.
namespace Xbim.Ifc2x3.SharedBldgElements
{
    using Xbim.Ifc2x3.Kernel;
    using Xbim.Ifc2x3.ProductExtension;
    using I4 = Xbim.Ifc4.Interfaces;

    public class IfcWall : IfcBuildingElement { }
    public class IfcWallStandardCase : IfcWall { }
    public class IfcSlab : IfcBuildingElement { }
    public class IfcBeam : IfcBuildingElement { }
    public class IfcColumn : IfcBuildingElement { }
    public class IfcDoor : IfcBuildingElement { }
    public class IfcWindow : IfcBuildingElement { }
    public class IfcMember : IfcBuildingElement { }
    public class IfcPlate : IfcBuildingElement { }
    public class IfcRoof : IfcBuildingElement { }
    public class IfcStair : IfcBuildingElement { }
    public class IfcStairFlight : IfcBuildingElement { }
    public class IfcRamp : IfcBuildingElement { }
    public class IfcRampFlight : IfcBuildingElement { }
    public class IfcRailing : IfcBuildingElement { }
    public class IfcCovering : IfcBuildingElement { }
    public class IfcCurtainWall : IfcBuildingElement { }
    public class IfcBuildingElementProxy : IfcBuildingElement { }

    public class IfcWallType : IfcElementType { }
    public class IfcSlabType : IfcElementType { }
    public class IfcBeamType : IfcElementType { }
    public class IfcColumnType : IfcElementType { }
    public class IfcMemberType : IfcElementType { }
    public class IfcPlateType : IfcElementType { }
    public class IfcStairFlightType : IfcElementType { }
    public class IfcRailingType : IfcElementType { }
    public class IfcCoveringType : IfcElementType { }
    public class IfcCurtainWallType : IfcElementType { }
    public class IfcBuildingElementProxyType : IfcElementType, I4.IIfcBuildingElementProxyType { }
    public class IfcDoorStyle : IfcTypeProduct { }
    public class IfcWindowStyle : IfcTypeProduct { }
}

namespace Xbim.Ifc2x3.StructuralElementsDomain
{
    using Xbim.Ifc2x3.ProductExtension;

    public class IfcFooting : IfcBuildingElement { }
    public class IfcPile : IfcBuildingElement { }
    /// <summary>
    /// These derive straight from IfcBuildingElement here, whereas IFC2x3 and Xbim put
    /// IfcBuildingElementPart under IfcBuildingElementComponent and the reinforcing bar, mesh and
    /// tendon under IfcReinforcingElement, so type tests against those intermediate classes cannot
    /// be made with this stub.
    /// </summary>
    public class IfcBuildingElementPart : IfcBuildingElement { }
    public class IfcReinforcingBar : IfcBuildingElement { }
    public class IfcReinforcingMesh : IfcBuildingElement { }
    public class IfcTendon : IfcBuildingElement { }
}

namespace Xbim.Ifc2x3.SharedFacilitiesElements
{
    using Xbim.Ifc2x3.ProductExtension;

    public class IfcFurnitureType : IfcElementType { }
}

namespace Xbim.Ifc2x3.SharedBldgServiceElements
{
    using Xbim.Ifc2x3.ProductExtension;

    public class IfcDistributionElement : IfcElement { }
    public class IfcDistributionFlowElement : IfcDistributionElement { }
    public class IfcDistributionControlElement : IfcDistributionElement { }
    public class IfcFlowSegment : IfcDistributionFlowElement { }
    public class IfcFlowFitting : IfcDistributionFlowElement { }
    public class IfcFlowTerminal : IfcDistributionFlowElement { }
    public class IfcFlowController : IfcDistributionFlowElement { }
    public class IfcFlowMovingDevice : IfcDistributionFlowElement { }
    public class IfcFlowStorageDevice : IfcDistributionFlowElement { }
    public class IfcFlowTreatmentDevice : IfcDistributionFlowElement { }
    public class IfcEnergyConversionDevice : IfcDistributionFlowElement { }
}
