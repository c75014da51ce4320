/*
 * Fills a BimObject with indexed values read from an xBIM IFC entity, and records each distinct
 * value in the shared lists of the IFCModel that is passed in. ComputeIndexedProperties branches
 * on the schema string. Each branch reads phases, the material assignment of the definition, and
 * the single-value properties of the instance and of its type. The local AddIndexes helper routes
 * each property name/value pair by keyword. Child fields hold one value and are overwritten by
 * later matches; model and child lists only grow, so calls that pass the same IFCModel build up
 * its index.
 */
using Smart.Objetos;
using System;
using System.Linq;
using System.Windows.Controls;
using Xbim.Ifc.ViewModels;
using Xbim.Presentation.XplorerPluginSystem;


namespace Smart.Paneles
{
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        /// <summary>
        /// Mutates and returns the given child. In the "Ifc2X3" branch, item.Entity is cast to the
        /// Ifc2x3 IfcObject and definitionIFC2X3 is read; in the "Ifc4" branch, the Ifc4 cast and
        /// definitionIFC4 are used. An entity of another type makes the cast throw
        /// InvalidCastException. Any other schema string leaves everything unchanged.
        /// </summary>
        public BimObject ComputeIndexedProperties(BimObject child, IXbimViewModel item, string sistemasIFC, Xbim.Ifc2x3.Kernel.IfcObjectDefinition definitionIFC2X3, Xbim.Ifc4.Kernel.IfcObjectDefinition definitionIFC4, IFCModel iFCModel)
    {

        // Matches by case-sensitive substring, so callers pass names already lowercased. Only the
        // first matching branch runs; for example "family and type" goes to Families and Family.
        // Every call that matches overwrites the child field, so the last matching property
        // processed decides its value.
        void AddIndexes(string pptyName, string pptyValue)
        {
            // Only empty strings are skipped here. A null value, which callers produce when
            // NominalValue is absent, passes this check.
            if (pptyName == "" || pptyValue == "")
            {
                return;
            }

            // Tested first, so a name containing both a category keyword and another keyword is
            // indexed only as a category.
            if (pptyName.Contains("categoria") || pptyName.Contains("category") || pptyName.Contains("categoría"))
            {
                if (!iFCModel.Categories.Contains(pptyValue))
                {
                    iFCModel.Categories.Add(pptyValue);
                }

                child.Category = pptyValue;
            }
            else if (pptyName.Contains("family") || pptyName.Contains("familia"))
            {
                if (!iFCModel.Families.Contains(pptyValue))
                {
                    iFCModel.Families.Add(pptyValue);
                }

                child.Family = pptyValue;
            }
            else if (pptyName.Contains("omniclass"))
            {
                // Any name containing "omniclass" lands here, for example "omniclass number" or
                // "omniclass title".
                if (!iFCModel.OmniclassCodes.Contains(pptyValue))
                {
                    iFCModel.OmniclassCodes.Add(pptyValue);
                }

                child.OmniclassCode = pptyValue;
            }
            else if (pptyName.Contains("keynote") || pptyName.Contains("nota clave"))
            {
                if (!iFCModel.Keynote.Contains(pptyValue))
                {
                    iFCModel.Keynote.Add(pptyValue);
                }

                child.Keynote = pptyValue;
            }
            else if (pptyName.Contains("type mark") || pptyName.Contains("marca de tipo"))
            {
                // "type mark" and "marca de tipo" also contain "mark" and "marca", so this branch
                // must come before the plain mark test below, or type marks would be indexed as
                // element marks.
                if (!iFCModel.TypeMarks.Contains(pptyValue))
                {
                    iFCModel.TypeMarks.Add(pptyValue);
                }

                child.TypeMark = pptyValue;
            }
            else if (pptyName.Contains("mark") || pptyName.Contains("marca"))
            {
                // Reached only for names that failed the type-mark test, such as "mark" or
                // "marca".
                if (!iFCModel.ElementMarks.Contains(pptyValue))
                {
                    iFCModel.ElementMarks.Add(pptyValue);
                }

                child.Mark = pptyValue;
            }
        }

            // Exact, case-sensitive comparison; "IFC2X3" or "Ifc2x3" falls through to the Ifc4
            // test and then to no branch at all.
            if (sistemasIFC =="Ifc2X3")
            {
            // Phase search: records only the first single-value property of the first set whose
            // name contains "phas" or "fase", then leaves both loops.
            var propertyC2X3 = ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).PropertySets;
            if (propertyC2X3 != null)
                {
                    // Set by the inner loop so the outer loop can stop too; a plain break only
                    // leaves the inner loop.
                    bool phasesfind = false;
                    foreach (var set in propertyC2X3.Where(x => x != null))
                    {
                        foreach (var prop in set.HasProperties.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>())
                        {
                            string propValue = prop.NominalValue?.ToString();
                            // The test depends only on the set, yet it sits inside the property
                            // loop. A phase-named set with no single-value properties is therefore
                            // never matched.
                            if (set.Name.ToString().ToLower().Contains("phas") || set.Name.ToString().ToLower().Contains("fase") )
                            {
                                if (!iFCModel.Phases.Contains(propValue))
                                {
                                    iFCModel.Phases.Add(propValue);
                                }

                                if (!child.Phase.Contains(propValue))
                                {
                                    child.Phase.Add(propValue);
                                }
                                phasesfind = true;
                                break;
                            }
                        }
                        if (phasesfind)
                        {
                            break;
                        }
                    }
                }

            // The material assignment can be one of several material types. Each branch below adds
            // every material name it reaches to both the model list and the child list, skipping
            // names already present.
            var properitem = definitionIFC2X3.Material;

            if (properitem != null)
            {
                if (properitem is Xbim.Ifc2x3.MaterialResource.IfcMaterial)
                {
                    var material = (Xbim.Ifc2x3.MaterialResource.IfcMaterial)properitem;

                    if (material != null)
                    {
                        if (!iFCModel.Materials.Contains(material.Name))
                        {
                            iFCModel.Materials.Add(material.Name);
                        }

                        if (!child.Material.Contains(material.Name))
                        {
                            child.Material.Add(material.Name);
                        }
                    }
                }
                else if (properitem is Xbim.Ifc2x3.MaterialResource.IfcMaterialLayerSetUsage)
                {
                    var mLS1 = (Xbim.Ifc2x3.MaterialResource.IfcMaterialLayerSetUsage)properitem;

                    // A layer-set usage is followed to its layer set, and each layer's material is
                    // recorded.
                    foreach (var layer in mLS1.ForLayerSet.MaterialLayers)
                    {
                        var materialindex = layer.Material;

                        if (!iFCModel.Materials.Contains(materialindex.Name))
                        {
                            iFCModel.Materials.Add(materialindex.Name);
                        }

                        if (!child.Material.Contains(materialindex.Name))
                        {
                            child.Material.Add(materialindex.Name);
                        }
                    }
                }
                else if (properitem is Xbim.Ifc2x3.MaterialResource.IfcMaterialList)
                {
                    // Each material in the list is recorded in order.
                    var ML = (Xbim.Ifc2x3.MaterialResource.IfcMaterialList)properitem;

                    foreach (var material in ML.Materials)
                    {
                        if (!iFCModel.Materials.Contains(material.Name))
                        {
                            iFCModel.Materials.Add(material.Name);
                        }

                        if (!child.Material.Contains(material.Name))
                        {
                            child.Material.Add(material.Name);
                        }
                    }
                }
                else if (properitem is Xbim.Ifc2x3.MaterialResource.IfcMaterialLayer)
                {
                    var materiallayer = (Xbim.Ifc2x3.MaterialResource.IfcMaterialLayer)properitem;

                    // A single layer is followed back to its owning layer set, so the materials of
                    // all layers in that set are recorded. A layer in a three-layer set yields up
                    // to three names, not one.
                    foreach (var layer in materiallayer.ToMaterialLayerSet.MaterialLayers)
                    {
                        if (!iFCModel.Materials.Contains(layer.Material.Name))
                        {
                            iFCModel.Materials.Add(layer.Material.Name);
                        }

                        if (!child.Material.Contains(layer.Material.Name))
                        {
                            child.Material.Add(layer.Material.Name);
                        }
                    }
                }
                else if (properitem is Xbim.Ifc2x3.MaterialResource.IfcMaterialLayerSet)
                {
                    var materiallayerset = (Xbim.Ifc2x3.MaterialResource.IfcMaterialLayerSet)properitem;

                    // A layer set is read directly, one material per layer.
                    foreach (var layer in materiallayerset.MaterialLayers)
                    {
                        if (!iFCModel.Materials.Contains(layer.Material.Name))
                        {
                            iFCModel.Materials.Add(layer.Material.Name);
                        }

                        if (!child.Material.Contains(layer.Material.Name))
                        {
                            child.Material.Add(layer.Material.Name);
                        }
                    }
                }
            }

            // Instance property sets come first. Names are lowercased so AddIndexes can match its
            // lowercase keywords; values of other property kinds are ignored.
            foreach (var set in ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).PropertySets)
            {
                foreach (var prop in set.HasProperties)
                {
                    if (prop is Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)
                    {
                        string pptyName = prop.Name.ToString().ToLower();
                        string pptyValue = ((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)prop).NominalValue?.ToString();

                        AddIndexes(pptyName, pptyValue);
                    }
                }
            }
            // Null when the object has no type. Type properties are processed after instance
            // properties, so a type value overwrites an instance value in the child's single-value
            // fields, while the lists keep both.
            var properIFC2X3type = ((Xbim.Ifc2x3.Kernel.IfcObject)item.Entity).IsTypedBy?.PropertySets;

            if (properIFC2X3type != null)
                {
                    // Skips null sets and sets without properties before walking them.
                    foreach (var setsby in properIFC2X3type.Where(x => x != null && x.HasProperties.Count > 0))
                    {
                        foreach (var prop in setsby.HasProperties)
                        {
                            if (prop is Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)
                            {
                                string pptyName = prop.Name.ToString().ToLower();
                                string pptyValue = ((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)prop).NominalValue?.ToString();

                            AddIndexes(pptyName, pptyValue);

                        }
                        }
                    }
                }
            }
            else if (sistemasIFC == "Ifc4")
            {
            // Same material handling as the Ifc2x3 branch, using the Ifc4 material types.
            var propertyC4item = definitionIFC4.Material;
            if (propertyC4item != null)
            {
                if (propertyC4item is Xbim.Ifc4.MaterialResource.IfcMaterial)
                {
                    var Material = (Xbim.Ifc4.MaterialResource.IfcMaterial)definitionIFC4.Material;
                    if (Material != null)
                    {
                        if (!iFCModel.Materials.Contains(Material.Name))
                        {
                            iFCModel.Materials.Add(Material.Name);
                        }

                        if (!child.Material.Contains(Material.Name))
                        {
                            child.Material.Add(Material.Name);
                        }
                    }
                }
                else if (propertyC4item is Xbim.Ifc4.MaterialResource.IfcMaterialLayerSetUsage)
                {
                    // Reads definitionIFC4.Material again rather than reusing propertyC4item; both
                    // refer to the same assignment.
                    var mLS = (Xbim.Ifc4.MaterialResource.IfcMaterialLayerSetUsage)definitionIFC4.Material;
                    foreach (var layer in mLS.ForLayerSet.MaterialLayers)
                    {
                        var materialindex = layer.Material;
                        if (!iFCModel.Materials.Contains(materialindex.Name))
                        {
                            iFCModel.Materials.Add(materialindex.Name);
                        }
                        if (!child.Material.Contains(materialindex.Name))
                        {
                            child.Material.Add(materialindex.Name);
                        }
                    }
                }
                else if (propertyC4item is Xbim.Ifc4.MaterialResource.IfcMaterialList)
                {
                    var ML =
                        (Xbim.Ifc4.MaterialResource.IfcMaterialList)definitionIFC4.Material;
                    foreach (var material in ML.Materials)
                    {
                        if (!iFCModel.Materials.Contains(material.Name))
                        {
                            iFCModel.Materials.Add(material.Name);
                        }
                        if (!child.Material.Contains(material.Name))
                        {
                            child.Material.Add(material.Name);
                        }
                    }
                }
                else if (propertyC4item is Xbim.Ifc4.MaterialResource.IfcMaterialLayer)
                {
                    var materiallayer =
                        (Xbim.Ifc4.MaterialResource.IfcMaterialLayer)definitionIFC4.Material;

                    // As in the Ifc2x3 branch, a single layer yields the materials of every layer
                    // in its owning set.
                    foreach (var layer in materiallayer.ToMaterialLayerSet.MaterialLayers)
                    {
                        if (!iFCModel.Materials.Contains(layer.Material.Name))
                        {
                            iFCModel.Materials.Add(layer.Material.Name);
                        }
                        if (!child.Material.Contains(layer.Material.Name))
                        {
                            child.Material.Add(layer.Material.Name);
                        }
                    }
                }
                else if (propertyC4item is Xbim.Ifc4.MaterialResource.IfcMaterialLayerSet)
                {
                    var materiallayerset =
                        (Xbim.Ifc4.MaterialResource.IfcMaterialLayerSet)definitionIFC4.Material;

                    foreach (var layer in materiallayerset.MaterialLayers)
                    {
                        if (!iFCModel.Materials.Contains(layer.Material.Name))
                        {
                            iFCModel.Materials.Add(layer.Material.Name);
                        }
                        if (!child.Material.Contains(layer.Material.Name))
                        {
                            child.Material.Add(layer.Material.Name);
                        }
                    }
                }
            }

            // Instance single-value properties. Properties with an empty name are skipped before
            // the type test; AddIndexes would reject them anyway.
            foreach (var set in ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).PropertySets)
            {
                foreach (var prop in set.HasProperties)
                {
                    string pptyName = prop.Name.ToString().ToLower();
                    if (pptyName!="")
                    {
                        if (prop is Xbim.Ifc4.PropertyResource.IfcPropertySingleValue p)
                        {
                            string pptyValue = p.NominalValue?.ToString();

                            AddIndexes(pptyName, pptyValue);
                        }
                    }
                }
            }

            // In Ifc4 IsTypedBy is a set of relations. Each relation's RelatingType supplies its
            // own property sets, processed after the instance sets so type values win in
            // single-value fields.
            var properIFC4type = ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).IsTypedBy;
            if (properIFC4type != null)
            {
                foreach (var setIFC4 in properIFC4type)
                {
                    foreach (var set in setIFC4.RelatingType.HasPropertySets)
                    {
                        // The test uses the interface, but the loop casts to the concrete Ifc4
                        // IfcPropertySet.
                        if (set is Xbim.Ifc4.Interfaces.IIfcPropertySet)
                        {
                            foreach (var prop in ((Xbim.Ifc4.Kernel.IfcPropertySet)set).HasProperties)
                            {
                                if (prop is Xbim.Ifc4.PropertyResource.IfcPropertySingleValue singleValue)
                                {
                                    string pptyName = prop.Name.ToString().ToLower();
                                    string pptyValue = singleValue.NominalValue?.ToString();

                                    AddIndexes(pptyName, pptyValue);
                                }
                            }
                        }
                    }
                }
            }


            // A second pass over the instance property sets for phases, plus a stricter category
            // and family rule. It runs last, so its category and family values are the ones left
            // on the child.
            var properties = ((Xbim.Ifc4.Kernel.IfcObject)item.Entity).PropertySets;
            if (properties != null)
            {
                foreach (var set in properties)
                {
                    if (set != null)
                    {
                        var props = ((Xbim.Ifc4.Kernel.IfcPropertySet)set).HasProperties;

                        // Unlike the Ifc2x3 branch, every single-value property in every
                        // phase-named set is recorded, not just the first.
                        if (set.Name.ToString().ToLower().Contains("phas") || set.Name.ToString().ToLower().Contains("fase"))
                        {
                            foreach (var prop in props.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>())
                            {
                                string propValue = prop.NominalValue?.ToString();

                                // Values whose text is exactly "true" or "false" are not recorded
                                // as phases.
                                if (!(propValue == "true" || propValue == "false"))
                                {
                                    if (!iFCModel.Phases.Contains(propValue))
                                    {
                                        iFCModel.Phases.Add(propValue);
                                    }

                                    if (!child.Phase.Contains(propValue))
                                    {
                                        child.Phase.Add(propValue);
                                    }
                                }
                            }
                        }

                        foreach (var prop in props.OfType<Xbim.Ifc4.Interfaces.IIfcPropertySingleValue>())
                        {
                            var p = (Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)prop;

                            // Exact name match only: "category" or "categoria", without the
                            // accented form AddIndexes accepts. The value replaces the one
                            // AddIndexes set for the same property earlier.
                            if (p.Name.ToString().ToLower() == "category" || p.Name.ToString().ToLower() == "categoria")
                            {
                                if (!iFCModel.Categories.Contains(p.NominalValue?.ToString()))
                                {
                                    iFCModel.Categories.Add(p.NominalValue?.ToString());
                                }

                                child.Category = p.NominalValue?.ToString();
                            }
                            else if (p.Name.ToString().ToLower().Contains("family") || p.Name.ToString().ToLower().Contains("familia"))
                            {
                                // Keeps the text before the first colon; "Basic Wall:Generic
                                // 200mm" becomes "Basic Wall". AddIndexes has already stored the
                                // full text from the same property, so Families holds both forms,
                                // while child.Family ends as the prefix.
                                var value = p.NominalValue?.ToString().Split(':')[0];

                                if (!iFCModel.Families.Contains(value))
                                {
                                    iFCModel.Families.Add(value);
                                }

                                child.Family = value;
                            }

                        }
                    }
                }
            }

        }

            // The same instance that was passed in, now with its fields and lists filled in.
            return child;
    }

    }
}
