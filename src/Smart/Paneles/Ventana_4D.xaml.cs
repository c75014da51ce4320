/*
 * Assigns assembly codes to one BIM element read from an IFC model, handling the IFC2X3 and IFC4
 * schemas in parallel branches. For elements that are not spatial or auxiliary, SetACodes works in
 * four stages. It collects classification references, inherits or builds a fallback code from the
 * element's class and type, optionally appends a mark value, and finally copies properties through
 * Add_Properties_2_BimObject. The code and its display name are written to the shared
 * IFCModel.Orderered_ACodes_Names map, so every element processed adds to one ordered code list.
 * The file also has two small 4D helpers: one starts the panel timer and one computes the 4D end
 * date from the project and its current baseline.
 */
using System;
using System.Linq;
using Smart.Objetos;
using Xbim.Ifc.ViewModels;
using Xbim.Ifc2x3.ExternalReferenceResource;
using Xbim.Ifc2x3.Kernel;
using Xbim.Presentation.XplorerPluginSystem;
using static Smart.Objetos.Variables;
using IfcIdentifier = Xbim.Ifc4.MeasureResource.IfcIdentifier;
using IfcLabel = Xbim.Ifc4.MeasureResource.IfcLabel;
using IfcText = Xbim.Ifc4.MeasureResource.IfcText;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para PruebaBim.xaml
    /// </summary>
    public partial class PruebaBim : System.Windows.Controls.UserControl, IXbimXplorerPluginMasterWindow
    {
        /// <summary>
        /// sistemaIFC chooses which definition is read: "Ifc2X3" uses definitionIFC2X3 and "Ifc4"
        /// uses definitionIFC4, and any other value skips every schema branch. item.Entity is cast
        /// to the chosen schema's IfcObject, so it must belong to that schema. The method writes
        /// its results into child (ListaAssemblyCodes, BimClassificationReference,
        /// AssemblyCode_Con_Marca) and may add entries to iFCModel.Orderered_ACodes_Names. It
        /// returns nothing.
        /// </summary>
        public void SetACodes(string sistemaIFC, BimObject child, IFCModel iFCModel, IXbimViewModel item, IfcObjectDefinition definitionIFC2X3, Xbim.Ifc4.Kernel.IfcObjectDefinition definitionIFC4, BimObject tmp, Type clase) // Principal setting of child Assembly Codes
        {
            // These locals are shared by every stage below. propValue and foundProperty carry the
            // result of the indexing-property search from one lookup stage into the next, and into
            // the final append step.
            string AC_Identificaction = "";
            string AC_Name = "";
            string propValue = "";
            bool foundProperty = false;

            // Site, building and storey objects are spatial containers. They get no code at all,
            // and Add_Properties_2_BimObject is not called for them either.
            if (clase.Name != "IfcSite" && clase.Name != "IfcBuilding" && clase.Name != "IfcBuildingStorey")
            {
                // Openings, annotations, grids and spaces are excluded in the same way. Only the
                // remaining element classes reach the assembly-code logic.
                if (clase.Name != "IfcOpeningElement" && clase.Name != "IfcAnnotation" && clase.Name != "IfcGrid" && clase.Name != "IfcSpace")
                {
                    AC_Identificaction = "";
                    AC_Name = "";

                    if (sistemaIFC == "Ifc2X3")
                    {
                        // Each association is tested for classification. Other association kinds,
                        // such as material links, fail the cast and are ignored.
                        foreach (var Association in definitionIFC2X3.HasAssociations)
                        {
                            IfcRelAssociatesClassification iFCAssociation = Association as IfcRelAssociatesClassification;
                            if (iFCAssociation != null)
                            {
                                // Associations that do not point at an external reference are
                                // skipped. With several associations, each one overwrites
                                // AC_Identificaction, so the last match wins for
                                // BimClassificationReference.
                                var externalReference = iFCAssociation.RelatingClassification as IfcExternalReference;
                                if (externalReference == null) continue;
                                // In IFC2X3 the classification code is taken from ItemReference.
                                AC_Identificaction = externalReference.ItemReference.ToString();

                                // A code is only resolved to a name when the selected system's
                                // reference list exists and contains it. Codes that are not found
                                // still go into ListaAssemblyCodes, but they do not set
                                // BimClassificationReference or AssemblyCode_Con_Marca.
                                if (iFCModel.IFC_ReferencesForSelectedSystem != null)
                                {
                                    if (iFCModel.IFC_ReferencesForSelectedSystem.Any(A => A.Identification == AC_Identificaction))
                                    {

                                        // The preceding Any check guarantees this FirstOrDefault
                                        // finds an entry.
                                        var Ref = iFCModel.IFC_ReferencesForSelectedSystem.FirstOrDefault(A => A.Identification == AC_Identificaction);
                                        // For the name, a non-empty Description is preferred and
                                        // the Name is the second choice. If a reference has
                                        // neither, AC_Name keeps whatever it already holds.
                                        if (Ref.Description.HasValue == true && Ref.Description != (IfcText)"")
                                        {
                                            AC_Name = Ref.Description.ToString();
                                        }
                                        else if (Ref.Name.HasValue == true)
                                        {
                                            AC_Name = Ref.Name.ToString();
                                        }
                                        child.BimClassificationReference = new BimClassificationReference { SystemCode = AC_Identificaction, Name = AC_Name };
                                        child.AssemblyCode_Con_Marca = AC_Identificaction;
                                    }
                                }
                                // The contains check keeps ListaAssemblyCodes free of duplicates
                                // when several associations give the same code.
                                if (!child.ListaAssemblyCodes.Contains(AC_Identificaction))
                                {
                                    child.ListaAssemblyCodes.Add(AC_Identificaction);
                                }
                            }
                        }
                    }
                    else if (sistemaIFC == "Ifc4")
                    {
                        // This is the IFC4 counterpart of the loop above, using the IFC4 kernel
                        // types.
                        foreach (var Association in definitionIFC4.HasAssociations)
                        {
                            Xbim.Ifc4.Kernel.IfcRelAssociatesClassification iFCAssociation = Association as Xbim.Ifc4.Kernel.IfcRelAssociatesClassification;
                            if (iFCAssociation != null)
                            {
                                // In IFC4 the code is read from Identification rather than
                                // ItemReference. Associations that do not point at an external
                                // reference are skipped. Otherwise this follows the same rules as
                                // the Ifc2X3 branch above.
                                var externalReference = iFCAssociation.RelatingClassification as Xbim.Ifc4.ExternalReferenceResource.IfcExternalReference;
                                if (externalReference == null) continue;
                                AC_Identificaction = externalReference.Identification.ToString();

                                if (iFCModel.IFC_ReferencesForSelectedSystem != null)
                                {
                                    if (iFCModel.IFC_ReferencesForSelectedSystem.Any(A => A.Identification == AC_Identificaction))
                                    {

                                        var Ref = iFCModel.IFC_ReferencesForSelectedSystem.FirstOrDefault(A => A.Identification == AC_Identificaction);
                                        if (Ref.Description.HasValue == true && Ref.Description != (Xbim.Ifc4.MeasureResource.IfcText)"")
                                        {
                                            AC_Name = Ref.Description.ToString();
                                        }
                                        else if (Ref.Name.HasValue == true)
                                        {
                                            AC_Name = Ref.Name.ToString();
                                        }
                                        child.BimClassificationReference = new BimClassificationReference { SystemCode = AC_Identificaction, Name = AC_Name };
                                        child.AssemblyCode_Con_Marca = AC_Identificaction;
                                    }
                                }
                                if (!child.ListaAssemblyCodes.Contains(AC_Identificaction))
                                {
                                    child.ListaAssemblyCodes.Add(AC_Identificaction);
                                }
                            }
                        }
                    }


                    // A leaf element, one with no Childrens, that got no code from classification
                    // takes tmp's code when tmp has a non-empty one. This runs before the
                    // auto-code step, so an inherited code suppresses the class/type code.
                    if (child.Childrens.Count == 0 && tmp != null && tmp.AssemblyCode_Con_Marca != null && tmp.AssemblyCode_Con_Marca != "" && child.AssemblyCode_Con_Marca == null)
                    {
                        child.AssemblyCode_Con_Marca = tmp.AssemblyCode_Con_Marca;
                    }

                    // Automatic codes are built only for leaf elements, and only when the option
                    // is on and no code was set by classification or inheritance.
                    if (Variables.IFC_AutoACodesByClassAndType == true && child.Childrens.Count() == 0) // No hay assembly code
                    {
                        if ((child.AssemblyCode_Con_Marca == null || child.AssemblyCode_Con_Marca == ""))
                        {
                            //Asignación en función de la clase del elemento IFC y su tipo
                            string acode = "";
                            if (sistemaIFC == "Ifc2X3")
                            {
                                acode = clase.Name;
                                // IsTypedBy gives the element's type object in IFC2X3. It is null
                                // when the element has no type.
                                var Tipo = ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).IsTypedBy;
                                // The separator is stripped from the class name so it cannot
                                // appear inside the class part of the code. The mark step later
                                // uses that separator to join the code and the mark.
                                string Name = Variables.IFC_ACodeSeparator != "" ? clase.Name.Replace(Variables.IFC_ACodeSeparator, "") : clase.Name;

                                if (acode != "" && Tipo != null && Tipo.FriendlyName != "")
                                {
                                    string firendlyName = Variables.IFC_ACodeSeparator != "" ? Tipo.FriendlyName.Replace(Variables.IFC_ACodeSeparator, "") : Tipo.FriendlyName;
                                    // For example, with class IfcDoor and a type whose
                                    // FriendlyName is "Door A/1", the result is
                                    // "IFC_ClassIfcDoor.Type Door A/1", which the replacements
                                    // below turn into "IFC_ClassIfcDoor.Type Door A_1".
                                    acode = "IFC_Class" + Name + ".Type " + firendlyName;

                                }
                                else
                                {
                                    acode = "IFC_Class " + Name + ".NoType";
                                }
                                // Both replacements apply to the whole code, not only the type
                                // part. A colon or slash anywhere becomes an underscore.
                                acode = acode.Replace(":", "_"); // Nombre carpeta en windows
                                acode = acode.Replace("/", "_");// Nombre carpeta en windows
                                child.AssemblyCode_Con_Marca = acode;
                                // The code is registered once, with itself as its display name.
                                // Later elements with the same class and type reuse the entry.
                                if (!iFCModel.Orderered_ACodes_Names.ContainsKey(acode))
                                {
                                    iFCModel.Orderered_ACodes_Names.Add(acode, acode);
                                }
                                // This is the fallback for an element that still has no code. It
                                // gets "Not Defined", which is registered with the display name
                                // "Not defined Elements".
                                if (Variables.IFC_AutoACodesByClassAndType == true && (child.AssemblyCode_Con_Marca == "" || child.AssemblyCode_Con_Marca == null))
                                {
                                    acode = "Not Defined";
                                    child.AssemblyCode_Con_Marca = acode;
                                    if (!iFCModel.Orderered_ACodes_Names.ContainsKey(child.AssemblyCode_Con_Marca))
                                    {
                                        iFCModel.Orderered_ACodes_Names.Add(acode, "Not defined Elements");
                                    }
                                }
                            }
                            else if (sistemaIFC == "Ifc4")
                            {
                                if (Variables.IFC_AutoACodesByClassAndType == true)
                                {
                                    if ((child.AssemblyCode_Con_Marca == "" || child.AssemblyCode_Con_Marca == null))
                                    {
                                        acode = clase.Name;
                                        // In IFC4 the type text comes from the element's
                                        // ObjectType label, not from a related type object.
                                        var Tipo = ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).ObjectType;

                                        string Name = Variables.IFC_ACodeSeparator != "" ? clase.Name.Replace(Variables.IFC_ACodeSeparator, "") : clase.Name;

                                        // For example, with separator "-", class IfcWall and
                                        // ObjectType "Basic Wall:200mm", the code becomes
                                        // "IFC_Class IfcWall- Type Basic Wall:200mm". After the
                                        // colon replacement it reads "IFC_Class IfcWall- Type
                                        // Basic Wall_200mm". Without an ObjectType the code is
                                        // "IFC_Class IfcWall-NoType".
                                        if (acode != "" && Tipo.HasValue == true)
                                        {
                                            string firendlyName = Variables.IFC_ACodeSeparator != "" ? Tipo.Value.ToString().Replace(Variables.IFC_ACodeSeparator, "") : Tipo.Value.ToString();
                                            acode = "IFC_Class " + Name + IFC_ACodeSeparator + " Type " + firendlyName;
                                        }
                                        else
                                        {
                                            acode = "IFC_Class " + Name + IFC_ACodeSeparator + "NoType";
                                        }
                                        acode = acode.Replace(":", "_"); // Nombre carpeta en windows
                                        acode = acode.Replace("/", "_");// Nombre carpeta en windows
                                        child.AssemblyCode_Con_Marca = acode;
                                        if (!iFCModel.Orderered_ACodes_Names.ContainsKey(child.AssemblyCode_Con_Marca))
                                        {
                                            iFCModel.Orderered_ACodes_Names.Add(acode, acode);
                                        }

                                    }
                                }
                                // This runs after the class/type attempt. Any leaf that is still
                                // without a code falls into the shared "Not Defined" group.
                                if (Variables.IFC_AutoACodesByClassAndType == true)
                                {
                                    if ((child.AssemblyCode_Con_Marca == "" || child.AssemblyCode_Con_Marca == null))
                                    {
                                        acode = "Not Defined";
                                        child.AssemblyCode_Con_Marca = acode;
                                        if (!iFCModel.Orderered_ACodes_Names.ContainsKey(child.AssemblyCode_Con_Marca))
                                        {
                                            iFCModel.Orderered_ACodes_Names.Add(acode, "Not defined Elements");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The mark step runs only when both options are on. It looks for the property
                    // Indexing_Property inside the property set Indexing_PSet. The search goes
                    // through four places in order, and stops at the first place that yields a
                    // value: the type relation, the instance's property sets, the IsTypedBy type,
                    // and finally the parent element.
                    if (Variables.AddMarkToACode == true && Variables.Assign_BIM_Elements_By_Id == true)
                    {
                        if (sistemaIFC == "Ifc2X3")
                        {
                            // Stage one looks in the property sets of every type related through
                            // IfcRelDefinesByType.
                            foreach (var definition in ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).IsDefinedBy.OfType<Xbim.Ifc2x3.Kernel.IfcRelDefinesByType>())
                            {
                                // Each ?. turns a missing set, a missing property, or a property
                                // that is not a single value into null. This loop therefore
                                // continues to the next type relation instead of failing.
                                propValue = ((definition.RelatingType.HasPropertySets.FirstOrDefault(x => x.Name == (Xbim.Ifc2x3.MeasureResource.IfcLabel)Variables.Indexing_PSet) as Xbim.Ifc2x3.Kernel.IfcPropertySet)?.HasProperties.FirstOrDefault(x => x.Name == (Xbim.Ifc2x3.MeasureResource.IfcIdentifier)Variables.Indexing_Property) as Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)?.NominalValue?.ToString();
                                if (propValue != null)
                                {
                                    foundProperty = true;
                                    break;
                                }
                            }
                            // Stage two looks in the instance's own property sets. It runs only
                            // when no type relation gave a value.
                            if (foundProperty == false)
                            {
                                foreach (var definedByProperty in ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).IsDefinedByProperties.OfType<Xbim.Ifc2x3.Kernel.IfcRelDefinesByProperties>())
                                {
                                    var propertySet = definedByProperty.RelatingPropertyDefinition as Xbim.Ifc2x3.Kernel.IfcPropertySet;
                                    if (propertySet != null && propertySet.Name == (Xbim.Ifc2x3.MeasureResource.IfcLabel)Variables.Indexing_PSet)
                                    {
                                        // Only single-value properties are kept. The cast back to
                                        // IfcProperty gives access to Name for the comparison
                                        // below.
                                        var singleValueProperties = propertySet.HasProperties.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>().Cast<Xbim.Ifc2x3.PropertyResource.IfcProperty>();
                                        foreach (var property in singleValueProperties)
                                        {
                                            var propertySingleValue = property as Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue;
                                            if (propertySingleValue != null)
                                            {
                                                if (property.Name == (Xbim.Ifc2x3.MeasureResource.IfcIdentifier)Variables.Indexing_Property)
                                                {
                                                    propValue = propertySingleValue.NominalValue?.ToString();
                                                    foundProperty = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // This break leaves the outer loop over property relations
                                        // once the inner loop has found the property.
                                        if (foundProperty == true) break;
                                    }
                                }
                            }
                        }
                        else if (sistemaIFC == "Ifc4")
                        {
                            // This is the IFC4 version of stage one, with the same
                            // null-propagating chain.
                            foreach (var definition in ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).IsDefinedBy.OfType<Xbim.Ifc4.Kernel.IfcRelDefinesByType>())
                            {
                                propValue = ((definition.RelatingType.HasPropertySets.FirstOrDefault(x => x.Name == (Xbim.Ifc4.MeasureResource.IfcLabel)Variables.Indexing_PSet) as Xbim.Ifc4.Kernel.IfcPropertySet)?.HasProperties.FirstOrDefault(x => x.Name == (Xbim.Ifc4.MeasureResource.IfcIdentifier)Variables.Indexing_Property) as Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)?.NominalValue?.ToString();
                                if (propValue != null)
                                {
                                    foundProperty = true;
                                    break;
                                }
                            }

                            if (foundProperty == false)
                            {
                                // For IFC4 the instance property sets are reached through
                                // IsDefinedBy, filtered to IfcRelDefinesByProperties.
                                foreach (var definedByProperty in ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).IsDefinedBy.OfType<Xbim.Ifc4.Kernel.IfcRelDefinesByProperties>())
                                {
                                    var propertySet = definedByProperty.RelatingPropertyDefinition as Xbim.Ifc4.Kernel.IfcPropertySet;
                                    if (propertySet != null && propertySet.Name == (Xbim.Ifc4.MeasureResource.IfcLabel)Variables.Indexing_PSet)
                                    {
                                        var singleValueProperties = propertySet.HasProperties.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>().Cast<Xbim.Ifc4.PropertyResource.IfcProperty>();
                                        foreach (var property in singleValueProperties)
                                        {
                                            var propertySingleValue = property as Xbim.Ifc4.PropertyResource.IfcPropertySingleValue;
                                            if (propertySingleValue != null)
                                            {
                                                if (property.Name == (Xbim.Ifc4.MeasureResource.IfcIdentifier)Variables.Indexing_Property)
                                                {
                                                    propValue = propertySingleValue.NominalValue?.ToString();
                                                    foundProperty = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (foundProperty == true) break;
                                    }
                                }
                            }
                        }

                        // Stage three looks again at the element's type, but through IsTypedBy. It
                        // runs only if the instance and type-relation searches found nothing.
                        if (foundProperty == false)
                        {
                            //Lo buscamos en el Type
                            if (sistemaIFC == "Ifc2X3" && ((Xbim.Ifc2x3.Kernel.IfcObject)definitionIFC2X3).IsTypedBy != null)
                            {
                                // In IFC2X3, IsTypedBy is a single type object. Its PropertySets
                                // are filtered by name before any property is read.
                                foreach (Xbim.Ifc4.Interfaces.IIfcPropertySet pset in ((Xbim.Ifc2x3.Kernel.IfcObject)definitionIFC2X3).IsTypedBy.PropertySets.Where(x => x.Name == (IfcLabel)Variables.Indexing_PSet))
                                {
                                    foreach (var p in pset.HasProperties.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>().Where(x => x.NominalValue != null))
                                    {
                                        if (p.Name == (IfcIdentifier)Variables.Indexing_Property)
                                        {
                                            // Properties with an empty value are passed over, and
                                            // the search goes on to the next matching property.
                                            if (p.NominalValue?.ToString() != "")
                                            {
                                                propValue = p.NominalValue?.ToString();
                                                foundProperty = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (foundProperty == true)
                                        break;
                                }
                            }
                            else if (sistemaIFC == "Ifc4")
                            {
                                // In IFC4, IsTypedBy is a collection of type relations. Each
                                // relating type's property sets are scanned in turn.
                                foreach (var definition in ((Xbim.Ifc4.Kernel.IfcObject)definitionIFC4).IsTypedBy)
                                {
                                    foreach (Xbim.Ifc4.Kernel.IfcPropertySetDefinition pset in definition.RelatingType.HasPropertySets)
                                    {
                                        if (pset.Name == (IfcLabel)Variables.Indexing_PSet)
                                        {
                                            // The casts expect the matched set to be an
                                            // IfcPropertySet and the matched property to be a
                                            // single value.
                                            foreach (Xbim.Ifc4.PropertyResource.IfcProperty p in ((Xbim.Ifc4.Kernel.IfcPropertySet)pset).HasProperties)
                                            {
                                                if (p.Name == (IfcIdentifier)Variables.Indexing_Property)
                                                {
                                                    if (((Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString() != "")
                                                    {
                                                        propValue = ((Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString();
                                                        foundProperty = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (foundProperty == true)
                                                break;
                                        }
                                    }
                                }
                            }

                        }
                        // Stage four uses the element's creating parent in the view model. It
                        // applies only to leaf components, so assemblies never take a mark from
                        // their parent.
                        if (foundProperty == false)
                        {
                            //Not in instance or type
                            //From parent
                            if (child != null && child.Childrens.Count == 0)
                            {
                                //Only for actual components not for assemblies
                                if (child.xBimModelView?.CreatingParent?.Entity is Xbim.Ifc4.Interfaces.IIfcObject parentObject)
                                {
                                    // Relations whose definition is not a property set become null
                                    // here, and the null check below skips them.
                                    foreach (var pset in parentObject.IsDefinedBy.Select(relDef => relDef.RelatingPropertyDefinition as Xbim.Ifc4.Interfaces.IIfcPropertySet))
                                    {
                                        if (pset != null && pset.Name == (Xbim.Ifc4.MeasureResource.IfcLabel)Variables.Indexing_PSet)
                                        {
                                            // The parent's set is read through the IFC4 interface.
                                            // It is then cast to the concrete set type of the
                                            // active schema so the properties can be compared by
                                            // their schema-specific name type.
                                            if (sistemaIFC == "Ifc2X3")
                                            {
                                                foreach (Xbim.Ifc2x3.PropertyResource.IfcProperty p in ((Xbim.Ifc2x3.Kernel.IfcPropertySet)pset).HasProperties)
                                                {
                                                    if (p.Name == (Xbim.Ifc2x3.MeasureResource.IfcIdentifier)Variables.Indexing_Property)
                                                    {
                                                        if (((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString() != "")
                                                        {
                                                            propValue = ((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString();
                                                            foundProperty = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else if (sistemaIFC == "Ifc4")
                                            {
                                                foreach (Xbim.Ifc4.PropertyResource.IfcProperty p in ((Xbim.Ifc4.Kernel.IfcPropertySet)pset).HasProperties)
                                                {
                                                    if (p.Name == (Xbim.Ifc4.MeasureResource.IfcIdentifier)Variables.Indexing_Property)
                                                    {
                                                        if (((Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString() != "")
                                                        {
                                                            propValue = ((Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)p).NominalValue?.ToString();
                                                            foundProperty = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            if (foundProperty == true)
                                                break;
                                        }
                                    }
                                }
                            }
                        }

                        // A found property with a null or empty value changes nothing. The mark is
                        // appended only when there is real text.
                        if (foundProperty == true && !string.IsNullOrEmpty(propValue))
                        {
                            // One leading "@" is removed, so "@W12" becomes "W12".
                            if (propValue.StartsWith("@"))
                            {
                                propValue = propValue.Substring(1);
                            }

                            // When the element already has a code, the mark is joined to it with
                            // the separator. For example, "IFC_Class IfcWall- Type X" with
                            // separator "-" and mark "W12" gives "IFC_Class IfcWall- Type X-W12".
                            // When the element has no code, the mark alone becomes the code.
                            if (Variables.AddMarkToACode == true)
                            {
                                if (child.AssemblyCode_Con_Marca != null && child.AssemblyCode_Con_Marca != "")
                                {
                                    child.AssemblyCode_Con_Marca = child.AssemblyCode_Con_Marca + Variables.IFC_ACodeSeparator.ToString() + propValue;
                                }
                                else
                                {
                                    child.AssemblyCode_Con_Marca = propValue;
                                }
                            }
                        }
                    }

                    // Properties are copied for every element that passed the class filters,
                    // whether or not any code was found. Only the IFC4 definition is passed here.
                    Add_Properties_2_BimObject(item, child, definitionIFC4, sistemaIFC);
                }
            }
        }

        /// <summary>
        /// This starts the panel's shared timer field. Everything the timer does happens in its own
        /// handler.
        /// </summary>
        public void Timer_Start()
        {
            timer.Start();
        }

        /// <summary>
        /// This sets Final4D, the end date of the 4D timeline. Final4D and baseline are fields
        /// shared with the rest of the panel.
        /// </summary>
        private void CalculaFinal4D()
        {
            // When the 4D source is not the current schedule, the current baseline is stored in
            // the baseline field and its activities are checked. The end date becomes the later of
            // the project finish and the latest activity finish.
            if (Variables.IFC_Source4D_Current == false)
            {
                baseline = project.CurrentBaseLine;
                Final4D = project.ProjectFinish;
                // Entries with a null Value are skipped, so the FinishDate comparison is never
                // made against a missing activity.
                foreach (var activity in baseline.Activities.Where(x => x.Value != null))
                {
                    // Final4D only moves later. An activity that finishes after ProjectFinish
                    // extends the 4D end, while earlier finishes leave it unchanged.
                    if (activity.Value.FinishDate > Final4D)
                        Final4D = activity.Value.FinishDate;
                }
            }
            else Final4D = project.ProjectFinish;
        }
    }
}
