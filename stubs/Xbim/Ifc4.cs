// Stand-in for the IFC4 schema of Xbim Essentials: the Xbim.Ifc4.Interfaces contracts and the IFC4
// entity classes and value types the program reads. The store makes an entity of each instance of
// these classes in an IFC4 file (IFC4X1 too); a class reads its attributes by their position in
// the schema, and the relationships fill the inverse members of the entities they relate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xbim.Common;

namespace Xbim.Ifc4.Interfaces
{
    using Xbim.Ifc4.MeasureResource;
    using Xbim.Ifc4.UtilityResource;

    /// <summary>The unit kinds of IFC (IfcUnitEnum).</summary>
    public enum IfcUnitEnum
    {
        ABSORBEDDOSEUNIT, AMOUNTOFSUBSTANCEUNIT, AREAUNIT, DOSEEQUIVALENTUNIT, ELECTRICCAPACITANCEUNIT,
        ELECTRICCHARGEUNIT, ELECTRICCONDUCTANCEUNIT, ELECTRICCURRENTUNIT, ELECTRICRESISTANCEUNIT,
        ELECTRICVOLTAGEUNIT, ENERGYUNIT, FORCEUNIT, FREQUENCYUNIT, ILLUMINANCEUNIT, INDUCTANCEUNIT,
        LENGTHUNIT, LUMINOUSFLUXUNIT, LUMINOUSINTENSITYUNIT, MAGNETICFLUXDENSITYUNIT, MAGNETICFLUXUNIT,
        MASSUNIT, PLANEANGLEUNIT, POWERUNIT, PRESSUREUNIT, RADIOACTIVITYUNIT, SOLIDANGLEUNIT,
        THERMODYNAMICTEMPERATUREUNIT, TIMEUNIT, VOLUMEUNIT, USERDEFINED,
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

    /// <summary>
    /// Both IIfcProject and IfcProject extend IfcObjectDefinition directly in this stub. In Xbim's
    /// IFC4 schema they go through IfcContext, which has an IsDefinedBy inverse. Property sets
    /// related to a project are therefore readable in Xbim but are not linked here, because
    /// IfcRelDefinesByProperties.Link only adds itself to IfcObject instances.
    /// </summary>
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
        /// <summary>
        /// This stub declares HasProperties as an IReadOnlyList, and IfcPropertySet builds a new
        /// list from attribute 4 on every read. Xbim declares it as an IItemSet of IIfcProperty
        /// held by the entity.
        /// </summary>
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

    /// <summary>
    /// The quantity values are plain doubles in this stub. In Xbim they are measure types instead,
    /// such as IfcLengthMeasure, IfcAreaMeasure, IfcVolumeMeasure, IfcCountMeasure, IfcMassMeasure
    /// and IfcTimeMeasure.
    /// </summary>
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
        public static implicit operator double(IfcMonetaryMeasure measure) => measure.Value;
        public static IfcMonetaryMeasure operator +(IfcMonetaryMeasure a, IfcMonetaryMeasure b) => new IfcMonetaryMeasure(a.Value + b.Value);
        public override string ToString() => Value.ToString();
    }

    /// <summary>A unit of a kind (IfcNamedUnit): Dimensions, UnitType.</summary>
    public abstract class IfcNamedUnit : PersistEntity, IIfcNamedUnit, IUnitConversion
    {
        public IfcUnitEnum UnitType => Enum.TryParse(EnumName(1), out IfcUnitEnum t) ? t : IfcUnitEnum.USERDEFINED;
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
    public class IfcUnitAssignment : PersistEntity, IIfcUnitAssignment
    {
        public IEnumerable<IIfcUnit> Units => Refs<IIfcUnit>(0);
        public IIfcNamedUnit LengthUnit => Units.OfType<IIfcNamedUnit>().FirstOrDefault(u => u.UnitType == IfcUnitEnum.LENGTHUNIT);
        public IIfcNamedUnit VolumeUnit => Units.OfType<IIfcNamedUnit>().FirstOrDefault(u => u.UnitType == IfcUnitEnum.VOLUMEUNIT);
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

    /// <summary>IfcRoot: GlobalId, OwnerHistory, Name, Description.</summary>
    public abstract class IfcRoot : PersistEntity, IIfcRoot
    {
        public IfcGloballyUniqueId GlobalId => new IfcGloballyUniqueId(Text(0));
        public IfcLabel? Name => Text(2) is string s ? new IfcLabel(s) : (IfcLabel?)null;
    }

    public abstract class IfcObjectDefinition : IfcRoot, IIfcObjectDefinition
    {
        internal readonly List<IfcRelAssociates> hasAssociations = new List<IfcRelAssociates>();
        internal readonly List<IfcRelAggregates> isDecomposedBy = new List<IfcRelAggregates>();

        public IEnumerable<IfcRelAssociates> HasAssociations => hasAssociations;
        IEnumerable<IIfcRelAssociates> IIfcObjectDefinition.HasAssociations => hasAssociations;
        public IEnumerable<IfcRelAggregates> IsDecomposedBy => isDecomposedBy;

        /// <summary>The material, material list, layer set, layer set usage or layer associated with the object: the RelatingMaterial of its first IfcRelAssociatesMaterial.</summary>
        public IPersistEntity Material => hasAssociations.OfType<ProductExtension.IfcRelAssociatesMaterial>().FirstOrDefault()?.RelatingMaterial;

        internal override IEnumerable<PersistEntity> TreeChildren => isDecomposedBy.SelectMany(r => r.RelatedObjects);
    }

    /// <summary>IfcObject: IfcRoot's four, ObjectType.</summary>
    public abstract class IfcObject : IfcObjectDefinition, IIfcObject
    {
        internal readonly List<IfcRelDefinesByProperties> isDefinedBy = new List<IfcRelDefinesByProperties>();
        internal readonly List<IfcRelDefinesByType> isTypedBy = new List<IfcRelDefinesByType>();

        public IfcLabel? ObjectType => Text(4) is string s ? new IfcLabel(s) : (IfcLabel?)null;
        public IEnumerable<IfcRelDefinesByProperties> IsDefinedBy => isDefinedBy;
        IEnumerable<IIfcRelDefinesByProperties> IIfcObject.IsDefinedBy => isDefinedBy;
        public IEnumerable<IfcRelDefinesByType> IsTypedBy => isTypedBy;
        IEnumerable<IIfcRelDefinesByType> IIfcObject.IsTypedBy => isTypedBy;
        public IEnumerable<IIfcPropertySet> PropertySets => isDefinedBy.Select(r => r.RelatingPropertyDefinition).OfType<IIfcPropertySet>();
    }

    /// <summary>IfcProduct: IfcObject's five, ObjectPlacement, Representation.</summary>
    public abstract class IfcProduct : IfcObject { }

    /// <summary>IfcProject (an IfcContext): IfcObject's five, LongName, Phase, RepresentationContexts, UnitsInContext.</summary>
    public class IfcProject : IfcObjectDefinition, IIfcProject { }

    public class IfcProxy : IfcProduct { }

    /// <summary>IfcTypeObject: IfcRoot's four, ApplicableOccurrence, HasPropertySets.</summary>
    public class IfcTypeObject : IfcObjectDefinition, IIfcTypeObject
    {
        public IEnumerable<IfcPropertySetDefinition> HasPropertySets => Refs<IfcPropertySetDefinition>(5);
        IEnumerable<IIfcPropertySetDefinition> IIfcTypeObject.HasPropertySets => HasPropertySets;
    }

    /// <summary>IfcTypeProduct: IfcTypeObject's six, RepresentationMaps, Tag.</summary>
    public class IfcTypeProduct : IfcTypeObject { }

    public abstract class IfcPropertySetDefinition : IfcRoot, IIfcPropertySetDefinition
    {
        /// <summary>The definitions this select value stands for: the set itself.</summary>
        public IEnumerable<IPersistEntity> PropertySetDefinitions => new IPersistEntity[] { this };
    }

    /// <summary>IfcPropertySet: IfcRoot's four, HasProperties.</summary>
    public class IfcPropertySet : IfcPropertySetDefinition, IIfcPropertySet
    {
        public IEnumerable<IfcProperty> HasProperties => Refs<IfcProperty>(4);
        IReadOnlyList<IIfcProperty> IIfcPropertySet.HasProperties => Refs<IIfcProperty>(4).ToList();
    }

    /// <summary>IfcRelAssociates: IfcRoot's four, RelatedObjects.</summary>
    public abstract class IfcRelAssociates : IfcRoot, IIfcRelAssociates
    {
        internal override void Link()
        {
            foreach (var o in Refs<IfcObjectDefinition>(4)) o.hasAssociations.Add(this);
        }
    }

    /// <summary>IfcRelAssociatesClassification: IfcRelAssociates' five, RelatingClassification.</summary>
    public class IfcRelAssociatesClassification : IfcRelAssociates, IIfcRelAssociatesClassification
    {
        public IPersistEntity RelatingClassification => Ref<IPersistEntity>(5);
    }

    /// <summary>IfcRelDefinesByType: IfcRoot's four, RelatedObjects, RelatingType.</summary>
    public class IfcRelDefinesByType : IfcRoot, IIfcRelDefinesByType
    {
        public IfcTypeObject RelatingType => Ref<IfcTypeObject>(5);
        IIfcTypeObject IIfcRelDefinesByType.RelatingType => RelatingType;

        internal override void Link()
        {
            foreach (var o in Refs<IfcObject>(4)) o.isTypedBy.Add(this);
        }
    }

    /// <summary>IfcRelDefinesByProperties: IfcRoot's four, RelatedObjects, RelatingPropertyDefinition.</summary>
    public class IfcRelDefinesByProperties : IfcRoot, IIfcRelDefinesByProperties
    {
        public IPersistEntity RelatingPropertyDefinition => Ref<IPersistEntity>(5);

        internal override void Link()
        {
            foreach (var o in Refs<IfcObject>(4)) o.isDefinedBy.Add(this);
        }
    }

    /// <summary>IfcRelAggregates: IfcRoot's four, RelatingObject, RelatedObjects.</summary>
    public class IfcRelAggregates : IfcRoot
    {
        public IEnumerable<IfcObjectDefinition> RelatedObjects => Refs<IfcObjectDefinition>(5);

        internal override void Link() => Ref<IfcObjectDefinition>(4)?.isDecomposedBy.Add(this);
    }
}

namespace Xbim.Ifc4.PropertyResource
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;

    /// <summary>IfcProperty: Name, Description.</summary>
    public abstract class IfcProperty : PersistEntity, IIfcProperty
    {
        public IfcIdentifier Name => new IfcIdentifier(Text(0));
    }

    /// <summary>IfcPropertySingleValue: Name, Description, NominalValue, Unit.</summary>
    public class IfcPropertySingleValue : IfcProperty, IIfcPropertySingleValue
    {
        public IIfcValue NominalValue => Attr(2) as IIfcValue;
        IIfcUnit IIfcPropertySingleValue.Unit => Ref<IIfcUnit>(3);
    }

    /// <summary>IfcComplexProperty: Name, Description, UsageName, HasProperties.</summary>
    public class IfcComplexProperty : IfcProperty, IIfcComplexProperty
    {
        IEnumerable<IIfcProperty> IIfcComplexProperty.HasProperties => Refs<IIfcProperty>(3);
    }
}

namespace Xbim.Ifc4.QuantityResource
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;

    /// <summary>IfcPhysicalQuantity: Name, Description.</summary>
    public abstract class IfcPhysicalQuantity : PersistEntity, IIfcPhysicalQuantity
    {
        public IfcLabel Name => new IfcLabel(Text(0));
    }

    /// <summary>IfcPhysicalSimpleQuantity: Name, Description, Unit, then the value and Formula.</summary>
    public abstract class IfcPhysicalSimpleQuantity : IfcPhysicalQuantity, IIfcPhysicalSimpleQuantity
    {
        public IIfcNamedUnit Unit => Ref<IIfcNamedUnit>(2);
        internal double Value => Number(3) ?? 0;
    }

    public class IfcQuantityLength : IfcPhysicalSimpleQuantity, IIfcQuantityLength { public double LengthValue => Value; }

    public class IfcQuantityArea : IfcPhysicalSimpleQuantity, IIfcQuantityArea { public double AreaValue => Value; }

    public class IfcQuantityVolume : IfcPhysicalSimpleQuantity, IIfcQuantityVolume { public double VolumeValue => Value; }

    public class IfcQuantityCount : IfcPhysicalSimpleQuantity, IIfcQuantityCount { public double CountValue => Value; }

    public class IfcQuantityWeight : IfcPhysicalSimpleQuantity, IIfcQuantityWeight { public double WeightValue => Value; }

    public class IfcQuantityTime : IfcPhysicalSimpleQuantity, IIfcQuantityTime { public double TimeValue => Value; }
}

namespace Xbim.Ifc4.MaterialResource
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;

    /// <summary>IfcMaterial: Name, Description, Category.</summary>
    public class IfcMaterial : PersistEntity, IIfcMaterial
    {
        public IfcLabel Name => new IfcLabel(Text(0));
    }

    /// <summary>IfcMaterialList: Materials.</summary>
    public class IfcMaterialList : PersistEntity, IIfcMaterialList
    {
        public IEnumerable<IfcMaterial> Materials => Refs<IfcMaterial>(0);
        IEnumerable<IIfcMaterial> IIfcMaterialList.Materials => Materials;
    }

    /// <summary>IfcMaterialLayer: Material, LayerThickness, IsVentilated, Name, Description, Category, Priority.</summary>
    public class IfcMaterialLayer : PersistEntity, IIfcMaterialLayer
    {
        public IfcMaterial Material => Ref<IfcMaterial>(0);
        IIfcMaterial IIfcMaterialLayer.Material => Material;
        public IfcMaterialLayerSet ToMaterialLayerSet { get; internal set; }
    }

    /// <summary>IfcMaterialLayerSet: MaterialLayers, LayerSetName, Description.</summary>
    public class IfcMaterialLayerSet : PersistEntity, IIfcMaterialLayerSet
    {
        public IEnumerable<IfcMaterialLayer> MaterialLayers => Refs<IfcMaterialLayer>(0);
        IEnumerable<IIfcMaterialLayer> IIfcMaterialLayerSet.MaterialLayers => MaterialLayers;

        internal override void Link()
        {
            foreach (var layer in MaterialLayers) layer.ToMaterialLayerSet = this;
        }
    }

    /// <summary>IfcMaterialLayerSetUsage: ForLayerSet, LayerSetDirection, DirectionSense, OffsetFromReferenceLine, ReferenceExtent.</summary>
    public class IfcMaterialLayerSetUsage : PersistEntity, IIfcMaterialLayerSetUsage
    {
        public IfcMaterialLayerSet ForLayerSet => Ref<IfcMaterialLayerSet>(0);
        IIfcMaterialLayerSet IIfcMaterialLayerSetUsage.ForLayerSet => ForLayerSet;
    }

    /// <summary>IfcMaterialConstituent: Name, Description, Material, Fraction, Category.</summary>
    public class IfcMaterialConstituent : PersistEntity, IIfcMaterialConstituent
    {
        IIfcMaterial IIfcMaterialConstituent.Material => Ref<IIfcMaterial>(2);
    }

    /// <summary>IfcMaterialConstituentSet: Name, Description, MaterialConstituents.</summary>
    public class IfcMaterialConstituentSet : PersistEntity, IIfcMaterialConstituentSet
    {
        IEnumerable<IIfcMaterialConstituent> IIfcMaterialConstituentSet.MaterialConstituents => Refs<IIfcMaterialConstituent>(2);
    }

    /// <summary>IfcMaterialProfile: Name, Description, Material, Profile, Priority, Category.</summary>
    public class IfcMaterialProfile : PersistEntity, IIfcMaterialProfile
    {
        IIfcMaterial IIfcMaterialProfile.Material => Ref<IIfcMaterial>(2);
    }

    /// <summary>IfcMaterialProfileSet: Name, Description, MaterialProfiles, CompositeProfile.</summary>
    public class IfcMaterialProfileSet : PersistEntity, IIfcMaterialProfileSet
    {
        IEnumerable<IIfcMaterialProfile> IIfcMaterialProfileSet.MaterialProfiles => Refs<IIfcMaterialProfile>(2);
    }
}

namespace Xbim.Ifc4.ExternalReferenceResource
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.MeasureResource;

    /// <summary>IfcExternalReference: Location, Identification, Name.</summary>
    public abstract class IfcExternalReference : PersistEntity
    {
        public IfcIdentifier? Identification => Text(1) is string s ? new IfcIdentifier(s) : (IfcIdentifier?)null;
        public IfcLabel? Name => Text(2) is string s ? new IfcLabel(s) : (IfcLabel?)null;
        public IfcLabel? Location => Text(0) is string s ? new IfcLabel(s) : (IfcLabel?)null;
    }

    /// <summary>IfcClassificationReference: IfcExternalReference's three, ReferencedSource, Description, Sort.</summary>
    public class IfcClassificationReference : IfcExternalReference, IIfcClassificationReference
    {
        public IPersistEntity ReferencedSource => Ref<IPersistEntity>(3);
        public IfcText? Description => Text(4) is string s ? new IfcText(s) : (IfcText?)null;
    }

    /// <summary>IfcClassification: Source, Edition, EditionDate, Name, Description, Location, ReferenceTokens.</summary>
    public class IfcClassification : PersistEntity, IIfcClassification
    {
        public IfcLabel Name => new IfcLabel(Text(3));
        public IfcLabel? Edition => Text(1) is string s ? new IfcLabel(s) : (IfcLabel?)null;
        public IfcDate? EditionDate => Text(2) is string s ? new IfcDate(s) : (IfcDate?)null;
        public IfcLabel? Source => Text(0) is string s ? new IfcLabel(s) : (IfcLabel?)null;
    }
}

namespace Xbim.Ifc4.ProductExtension
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.Kernel;
    using Xbim.Ifc4.MeasureResource;

    /// <summary>IfcElement: IfcProduct's seven, Tag.</summary>
    public abstract class IfcElement : IfcProduct, IIfcElement
    {
        public IfcIdentifier? Tag => Text(7) is string s ? new IfcIdentifier(s) : (IfcIdentifier?)null;
    }

    public abstract class IfcBuildingElement : IfcElement { }

    public class IfcElementAssembly : IfcElement, IIfcElementAssembly { }

    /// <summary>
    /// IfcOpeningElement derives straight from IfcElement here. In the IFC4 schema it is a subtype
    /// of IfcFeatureElementSubtraction under IfcFeatureElement, and those classes do not exist in
    /// this stub.
    /// </summary>
    public class IfcOpeningElement : IfcElement { }

    public class IfcOpeningStandardCase : IfcOpeningElement { }

    public class IfcFurnishingElement : IfcElement { }

    public class IfcVirtualElement : IfcElement { }

    public class IfcTransportElement : IfcElement { }

    public class IfcGrid : IfcProduct { }

    public class IfcAnnotation : IfcProduct { }

    /// <summary>IfcSpatialElement: IfcProduct's seven, LongName; contains elements through IfcRelContainedInSpatialStructure.</summary>
    public abstract class IfcSpatialElement : IfcProduct
    {
        internal readonly List<IfcRelContainedInSpatialStructure> containsElements = new List<IfcRelContainedInSpatialStructure>();

        internal override IEnumerable<PersistEntity> TreeChildren => base.TreeChildren.Concat(containsElements.SelectMany(r => r.RelatedElements));
        internal override bool IsSpatial => true;
    }

    /// <summary>IfcSpatialStructureElement: IfcSpatialElement's eight, CompositionType.</summary>
    public abstract class IfcSpatialStructureElement : IfcSpatialElement { }

    public class IfcSite : IfcSpatialStructureElement { }

    public class IfcBuilding : IfcSpatialStructureElement { }

    /// <summary>IfcBuildingStorey: IfcSpatialStructureElement's nine, Elevation.</summary>
    public class IfcBuildingStorey : IfcSpatialStructureElement
    {
        public IfcLengthMeasure? Elevation => Number(9) is double d ? new IfcLengthMeasure(d) : (IfcLengthMeasure?)null;
    }

    public class IfcSpace : IfcSpatialStructureElement { }

    /// <summary>IfcElementQuantity: IfcRoot's four, MethodOfMeasurement, Quantities.</summary>
    public class IfcElementQuantity : IfcPropertySetDefinition, IIfcElementQuantity
    {
        IEnumerable<IIfcPhysicalQuantity> IIfcElementQuantity.Quantities => Refs<IIfcPhysicalQuantity>(5);
    }

    /// <summary>IfcRelContainedInSpatialStructure: IfcRoot's four, RelatedElements, RelatingStructure.</summary>
    public class IfcRelContainedInSpatialStructure : IfcRoot
    {
        internal IEnumerable<IfcProduct> RelatedElements => Refs<IfcProduct>(4);

        internal override void Link() => Ref<IfcSpatialElement>(5)?.containsElements.Add(this);
    }

    /// <summary>IfcRelAssociatesMaterial: IfcRelAssociates' five, RelatingMaterial.</summary>
    public class IfcRelAssociatesMaterial : IfcRelAssociates
    {
        internal IPersistEntity RelatingMaterial => Ref<IPersistEntity>(5);
    }

    public abstract class IfcElementType : IfcTypeProduct { }
}

// The element and element type classes the files hold, by their IFC4 schema: only their class
// tells them apart (the program reads their class name), their attributes are those of IfcElement.
namespace Xbim.Ifc4.SharedBldgElements
{
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.ProductExtension;

    public class IfcWall : IfcBuildingElement { }
    public class IfcWallStandardCase : IfcWall { }
    public class IfcWallElementedCase : IfcWall { }
    public class IfcSlab : IfcBuildingElement { }
    public class IfcSlabStandardCase : IfcSlab { }
    public class IfcSlabElementedCase : IfcSlab { }
    public class IfcBeam : IfcBuildingElement { }
    public class IfcBeamStandardCase : IfcBeam { }
    public class IfcColumn : IfcBuildingElement { }
    public class IfcColumnStandardCase : IfcColumn { }
    public class IfcDoor : IfcBuildingElement { }
    public class IfcDoorStandardCase : IfcDoor { }
    public class IfcWindow : IfcBuildingElement { }
    public class IfcWindowStandardCase : IfcWindow { }
    public class IfcMember : IfcBuildingElement { }
    public class IfcMemberStandardCase : IfcMember { }
    public class IfcPlate : IfcBuildingElement { }
    public class IfcPlateStandardCase : IfcPlate { }
    public class IfcRoof : IfcBuildingElement { }
    public class IfcStair : IfcBuildingElement { }
    public class IfcStairFlight : IfcBuildingElement { }
    public class IfcRamp : IfcBuildingElement { }
    public class IfcRampFlight : IfcBuildingElement { }
    public class IfcRailing : IfcBuildingElement { }
    public class IfcCovering : IfcBuildingElement { }
    public class IfcCurtainWall : IfcBuildingElement { }
    public class IfcChimney : IfcBuildingElement { }
    public class IfcShadingDevice : IfcBuildingElement { }
    public class IfcBuildingElementProxy : IfcBuildingElement { }

    /// <summary>
    /// These element types derive straight from IfcElementType here. In IFC4 the building ones,
    /// including IfcFootingType and IfcPileType, go through IfcBuildingElementType, and
    /// IfcFurnitureType goes through IfcFurnishingElementType.
    /// </summary>
    public class IfcWallType : IfcElementType { }
    public class IfcSlabType : IfcElementType { }
    public class IfcBeamType : IfcElementType { }
    public class IfcColumnType : IfcElementType { }
    public class IfcDoorType : IfcElementType { }
    public class IfcWindowType : IfcElementType { }
    public class IfcMemberType : IfcElementType { }
    public class IfcPlateType : IfcElementType { }
    public class IfcRoofType : IfcElementType { }
    public class IfcStairType : IfcElementType { }
    public class IfcStairFlightType : IfcElementType { }
    public class IfcRailingType : IfcElementType { }
    public class IfcCoveringType : IfcElementType { }
    public class IfcCurtainWallType : IfcElementType { }
    public class IfcBuildingElementProxyType : IfcElementType, IIfcBuildingElementProxyType { }
}

namespace Xbim.Ifc4.StructuralElementsDomain
{
    using Xbim.Ifc4.ProductExtension;

    public class IfcFooting : IfcBuildingElement { }
    public class IfcPile : IfcBuildingElement { }
    /// <summary>
    /// The reinforcing bar, mesh and tendon derive straight from IfcElement here. In IFC4 they are
    /// subtypes of IfcReinforcingElement under IfcElementComponent.
    /// </summary>
    public class IfcReinforcingBar : IfcElement { }
    public class IfcReinforcingMesh : IfcElement { }
    public class IfcTendon : IfcElement { }
    public class IfcFootingType : IfcElementType { }
    public class IfcPileType : IfcElementType { }
}

namespace Xbim.Ifc4.SharedFacilitiesElements
{
    using Xbim.Ifc4.ProductExtension;

    public class IfcFurniture : IfcFurnishingElement { }
    public class IfcFurnitureType : IfcElementType { }
}

namespace Xbim.Ifc4.SharedBldgServiceElements
{
    using Xbim.Ifc4.ProductExtension;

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
