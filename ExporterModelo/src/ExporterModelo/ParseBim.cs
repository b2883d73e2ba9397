/*
 * Builds a BimInfo for one Revit element. It sets a category name, a function class chosen from
 * the category id and a type parameter, the names of the first resolvable type and level elements
 * from fixed parameter lists, and a sorted map of the element's parameters. get runs these steps
 * and then passes the type's family and the collected parameters to the mxDocument entry for the
 * element's file in the shared bimDoc dictionary. getFunctionAndCategory and getAttribute are
 * private helpers, while getParameter is public and fills a dictionary the caller supplies.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ExporterModelo
{
    public class ParseBim
    {
        /// <summary>
        /// Parameters tried in array order by getAttribute to name the element's level; the first
        /// one that references a named element with a non-negative id wins.
        /// </summary>
        private static BuiltInParameter[] levelParameters = new BuiltInParameter[]
                        {
                            (BuiltInParameter)(-1002062),
                            (BuiltInParameter)(-1001651),
                            (BuiltInParameter)(-1001708),
                            (BuiltInParameter)(-1001107),
                            (BuiltInParameter)(-1001352),
                            (BuiltInParameter)(-1114000),
                            (BuiltInParameter)(-1001383),
                            (BuiltInParameter)(-1008620)
                        };
        /// <summary>
        /// Parameters tried in array order by getAttribute to name the element's type, with the
        /// same first-match rule as levelParameters.
        /// </summary>
        private static BuiltInParameter[] typeParameters = new BuiltInParameter[]
        {
                            (BuiltInParameter)(-1002003),
                            (BuiltInParameter)(-1002050),
                            (BuiltInParameter)(-1002051)
        };

        /// <summary>
        /// Writes bimInfo.category and bimInfo.function. Function starts as STRUCTURE and may be
        /// set from the type's integer parameter. The category id can then override it, and
        /// unlisted categories keep the value already set. With a null type, function stays
        /// STRUCTURE whatever the category.
        /// </summary>
        static void getFunctionAndCategory(BimInfo bimInfo, Autodesk.Revit.DB.Element element, Element type, Document document)
        {
            int function = BimInfo.STRUCTURE;
            Parameter categoryParameter = element.get_Parameter((BuiltInParameter)(-1140362));
            // Stays 0 when the category parameter has a non-empty value string, so the switch
            // below then falls to default and only the type parameter decides the function.
            int categoryInt = 0;
            if (categoryParameter != null)
            {
                string category = categoryParameter.AsValueString();
                if (string.IsNullOrEmpty(category))
                {
                    // With no display string, the category is read as an element id: non-negative
                    // ids are looked up in the document, and negative ones are cast to
                    // BuiltInCategory and named from the enum.
                    ElementId id = categoryParameter.AsElementId();
                    categoryInt = id.IntegerValue;
                    if (categoryInt >= 0)
                    {
                        Element catElement = document.GetElement(id);
                        // Double quotes are escaped with a backslash, and single quotes and tabs
                        // become spaces.
                        if (catElement.Name != null)
                            bimInfo.category = catElement.Name.Replace("\"", "\\\"").Replace('\'', ' ').Replace("\t", " ");
                    }
                    else bimInfo.category = ((BuiltInCategory)id.IntegerValue).ToString().Replace("\"", "\\\"").Replace('\'', ' ');
                    // Strips the enum prefix, e.g. "OST_Foo" becomes "Foo".
                    if (bimInfo.category.StartsWith("OST_")) bimInfo.category = bimInfo.category.Substring(4);
                }
                else bimInfo.category = category.Replace("\"", "\\\"");
            }

            if (type != null)
            {
                Parameter param = type.get_Parameter((BuiltInParameter)(-1001006));
                // A non-zero integer gives STRUCTURE and zero gives INTERIOR; this is the result
                // for any category the switch does not list.
                if (param != null)
                    function = param.AsInteger() != 0 ? BimInfo.STRUCTURE : BimInfo.INTERIOR;


                // Only runs when a category parameter exists; categoryInt is non-zero only if that
                // parameter's value string was empty.
                if (categoryParameter != null)
                    switch (categoryInt)
                    {
                        case -2000180:
                        case -2000035:
                            function = BimInfo.STRUCTURE;
                            break;
                        case -2000032:
                            // A computed host area above 100 gives STRUCTURE; e.g. 80, or no area
                            // parameter, gives STRUCTURE_INTERIOR.
                            param = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                            if (param != null && param.AsDouble() > 100)
                                function = BimInfo.STRUCTURE;
                            else function = BimInfo.STRUCTURE_INTERIOR;
                            break;

                        case -2003403:
                        case -2000120:
                        case -2000011:

                            // These categories keep the type's choice, except that INTERIOR is
                            // widened to STRUCTURE_INTERIOR.
                            if (function == BimInfo.INTERIOR)
                                function = BimInfo.STRUCTURE_INTERIOR;
                            break;
                        case -2001330:
                        case -2000171:
                            function = BimInfo.STRUCTURE_INTERIOR;
                            break;
                        case -2001180:
                        case -2000946:
                        case -2000400:
                        case -2000126:
                        case -2000080:
                        case -2000023:
                        case -2000014:
                            function = BimInfo.INTERIOR;
                            break;
                        case -2001350:
                        case -2000196:
                        case -2000151:
                            // A computed volume above 1000 gives STRUCTURE; exactly 1000, anything
                            // smaller, or no volume parameter gives INTERIOR.
                            param = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                            if (param != null && param.AsDouble() > 1000)
                                function = BimInfo.STRUCTURE;
                            else function = BimInfo.INTERIOR;
                            break;
                        case -2008130:
                        case -2008126:
                        case -2008099:
                        case -2008055:
                        case -2008049:
                        case -2008044:
                        case -2008016:
                        case -2008013:
                        case -2008010:
                        case -2008000:
                        case -2001160:
                        case -2001140:
                        case -2001120:
                        case -2001040:

                            function = BimInfo.MEP;
                            break;

                        case -2001370:
                        case -2001360:

                            function = BimInfo.LANDSCAPE;
                            break;
                        default:
                            break;
                    }


            }

            bimInfo.function = function;
        }

        /// <summary>
        /// Returns the name of the element referenced by the first parameter in the array that is
        /// present, holds a non-negative id and resolves to a named element. Returns an empty
        /// string if none match. An exception on any parameter also returns an empty string at
        /// once, so later parameters are not tried.
        /// </summary>
        static string getAttribute(Autodesk.Revit.DB.Element element, Document document, BuiltInParameter[] builtinParameters)
        {
            foreach (BuiltInParameter builtinParameter in builtinParameters)
            {
                try
                {
                    Parameter parameter = element.get_Parameter(builtinParameter);

                    if (parameter != null)
                    {
                        ElementId elementId = parameter.AsElementId();
                        // Negative ids, including the invalid id -1, are never looked up in the
                        // document.
                        if (elementId.IntegerValue >= 0)
                        {
                            Element paramElement = document.GetElement(elementId);
                            if (paramElement.Name != null)
                                return paramElement.Name;
                        }
                    }
                }
                catch (Exception e)
                {
                    return "";
                }

            }

            return "";
        }

        /// <summary>
        /// Adds the element's parameters to ret, keyed by definition name. A key already present is
        /// kept, so the first parameter with a given name wins. Afterwards, three extra built-in
        /// parameters are read directly by id under the same value filters.
        /// </summary>
        public static void getParameter(Autodesk.Revit.DB.Element element, Document document, SortedDictionary<string, mxParameter> ret)
        {
            foreach (Autodesk.Revit.DB.Parameter parameter in element.Parameters)
            {
                if (parameter.Definition != null)
                {
                    BuiltInParameter bip = (parameter.Definition as Autodesk.Revit.DB.InternalDefinition).BuiltInParameter;
                    // Keeps only parameters that have storage and a value, are not element-id
                    // parameters, and are not one of the listed built-in ids.
                    if ((parameter.Definition != null) && (parameter.StorageType != Autodesk.Revit.DB.StorageType.None) && parameter.HasValue &&
                                bip != (BuiltInParameter)(-1002053) && bip != (BuiltInParameter)(-1009000) && bip != (BuiltInParameter)(-1150142)
                                && bip != (BuiltInParameter)(-1005147) && bip != (BuiltInParameter)(-1004004) && bip != (BuiltInParameter)(-1001007) && bip != (BuiltInParameter)(-1002002) && bip != (BuiltInParameter)(-1002067) && bip != (BuiltInParameter)(-1001956) && bip != (BuiltInParameter)(-1001009) && bip != (BuiltInParameter)(-1005195) && bip != (BuiltInParameter)(-1005198) && parameter.StorageType != StorageType.ElementId

                        )
                    {
                        // Empty strings are skipped.
                        if (parameter.StorageType != StorageType.String || !string.IsNullOrEmpty(parameter.AsString()))
                        {
                            // An integer value of -1 is skipped.
                            if (parameter.StorageType != StorageType.Integer || parameter.AsInteger() != -1)
                            {
                                String val = null;
                                bool insert = true;
                                if (parameter.StorageType == StorageType.ElementId)
                                {
                                    Element elem = document.GetElement(parameter.AsElementId());
                                    if (elem != null)
                                    {
                                        val = elem.Name;
                                    }
                                    else insert = false;
                                }
                                mxParameter param = new mxParameter(bip, parameter, val);
                                // Both operands of & are evaluated; an existing name keeps its
                                // first entry.
                                if (!(ret.ContainsKey(parameter.Definition.Name)) & insert)
                                    ret.Add(parameter.Definition.Name, param);
                            }

                        }
                    }
                }
            }
            // Extra built-in parameters fetched directly, so they are added even if the loop above
            // did not collect them, unless their name is already present.
            BuiltInParameter[] bips = new BuiltInParameter[]{
                    (BuiltInParameter)(-1139998), (BuiltInParameter)(-1133403),
                    (BuiltInParameter)(-1133404)
                  };
            foreach (BuiltInParameter bip in bips)
            {
                // An exception on one parameter is swallowed and the loop moves on to the next id.
                try
                {
                    Parameter parameter = element.get_Parameter(bip);
                    if ((parameter != null))
                    {
                        // Same filters as the first loop: no storage, no value, element ids, empty
                        // strings and integer -1 are all skipped.
                        if (parameter.StorageType == StorageType.None || parameter.HasValue == false || parameter.StorageType == StorageType.ElementId || (parameter.StorageType == StorageType.String && string.IsNullOrEmpty(parameter.AsString())) || (parameter.StorageType == StorageType.Integer && parameter.AsInteger() == -1)) continue;
                        if (!ret.ContainsKey(parameter.Definition.Name))
                            ret.Add(parameter.Definition.Name, new mxParameter(bip, parameter, null));
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Reads the element's BIM data, and records its family and its parameters' units on the
        /// entry of bimDoc for the element's document, whose key is built as ExportContext builds
        /// it: the link element id, "_" and the file name.
        /// </summary>
        public static BimInfo get(Autodesk.Revit.DB.Element element, Document document, int linkElementId, Dictionary<string, BRINOFEN.mxDocument> bimDoc)
        {
            BimInfo bimInfo = new BimInfo();
            // The key matches bimDoc's: link id, underscore, then the text after the last
            // backslash of the path, e.g. link 5 with path dir\a.rvt gives "5_a.rvt".
            bimInfo.fileName = linkElementId + "_" + document.PathName.Substring(document.PathName.LastIndexOf("\\") + 1);

            ElementType type = document.GetElement(element.GetTypeId()) as ElementType;
            getFunctionAndCategory(bimInfo, element, type, document);
            bimInfo.type = getAttribute(element, document, typeParameters);
            bimInfo.level = getAttribute(element, document, levelParameters);
            getParameter(element, document, bimInfo.parameters);

            if (type != null)
            {
                bimInfo.family = type.FamilyName ?? "";
                // Indexing the Dictionary throws KeyNotFoundException if the caller has not
                // already added an entry under this key.
                bimDoc[bimInfo.fileName].addFamily(type, document, bimInfo.family);
            }
            // Runs for every element, with or without a type, so the entry must exist even for
            // typeless elements.
            bimDoc[bimInfo.fileName].addUnits(bimInfo.parameters);
            return bimInfo;
        }
    }
}
