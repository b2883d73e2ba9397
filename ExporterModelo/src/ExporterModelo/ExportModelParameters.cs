/*
 * Holds Revit parameter data for export and turns each parameter into a name:value fragment whose
 * quotes are already backslash-escaped, so the fragment can sit inside another quoted string.
 * mxParameter pairs a built-in parameter id with the Revit Parameter and an optional override
 * value. Its ToString reads the value according to the parameter's storage type, and first
 * converts some doubles out of Revit internal units. BimInfo gathers an element's category,
 * family, type, level, file name and function code together with its parameters, which are kept
 * sorted by key.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using console4d;

namespace ExporterModelo
{
    public class mxParameter
    {
        static System.Text.RegularExpressions.Regex reg_exp = new System.Text.RegularExpressions.Regex("[^ -~]+");

        /// <summary>
        /// When value is not null it replaces whatever the Revit parameter stores, and ToString
        /// then writes it unquoted.
        /// </summary>
        public mxParameter(Autodesk.Revit.DB.BuiltInParameter bip, Autodesk.Revit.DB.Parameter parameter, string value = null)
        {
            _enum = bip;
            _parameter = parameter;
            _value = value;
        }

        public Autodesk.Revit.DB.BuiltInParameter _enum;
        public Autodesk.Revit.DB.Parameter _parameter;
        public string _value;

        /// <summary>
        /// Only these four storage types are rendered. Any other type, such as StorageType.None,
        /// makes ToString return an empty string.
        /// </summary>
        public bool IsValid()
        {
            return _parameter.StorageType == Autodesk.Revit.DB.StorageType.Double ||
                _parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer ||
                _parameter.StorageType == Autodesk.Revit.DB.StorageType.String ||
                _parameter.StorageType == Autodesk.Revit.DB.StorageType.ElementId;
        }

        public override string ToString()
        {
            if (!IsValid())
                return "";
            // The name is wrapped in backslash-quote pairs, so a parameter named Width starts the
            // fragment as \"Width\":. A quote inside the name becomes three backslashes and a
            // quote, and each comma becomes a space.
            string s = "\\\"" + _parameter.Definition.Name.Replace("\"", "\\\\\\\"").Replace(",", " ") + "\\\":";
            if (_value != null)
            {
                // The override is appended with only carriage returns, line feeds, tabs and commas
                // turned into spaces. It is neither quoted nor escaped.
                s += _value.Replace('\r', ' ').Replace('\n', ' ').Replace("\t", " ").Replace(",", " ");
                return s;
            }

            switch (_parameter.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.Double:
                    double dbl = _parameter.AsDouble();
                    // Some parameter labels are not in the correct unit when exported to IFC or mesh
                    // This converts those parameters to be local to their document
                    if (UnitsDatabase.bypassUnits.ContainsKey(_parameter.Definition.GetSpecTypeId()))
                    {
                        // The conversion uses the parameter's own display unit, except that
                        // electrical power and potential specs are forced to watts and volts.
                        Autodesk.Revit.DB.ForgeTypeId unitType = _parameter.GetUnitTypeId();
                        Autodesk.Revit.DB.ForgeTypeId definitionSpecTypeId = _parameter.Definition.GetSpecTypeId();
                        if (definitionSpecTypeId == Autodesk.Revit.DB.SpecTypeId.ElectricalPower)
                        {
                            unitType = Autodesk.Revit.DB.UnitTypeId.Watts;
                        }
                        else if (definitionSpecTypeId == Autodesk.Revit.DB.SpecTypeId.ElectricalPotential)
                        {
                            unitType = Autodesk.Revit.DB.UnitTypeId.Volts;
                        }
                        dbl = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(dbl, unitType);
                    }

                    // Clamps extreme values so they always print as ±1E37 rather than as infinity
                    // or a long digit string. Within range, the value is rounded to two decimals,
                    // for example 3.14159 becomes "3.14", always with a decimal point.
                    if (dbl > 1.0E37)
                    {
                        s += "1E37";
                    }
                    else if (dbl < -1.0E37)
                    {
                        s += "-1E37";
                    }
                    else
                    {
                        s += dbl.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    break;

                case Autodesk.Revit.DB.StorageType.Integer:
                    int val = _parameter.AsInteger();
                    if (val > 1.0E37)
                    {
                        s += "1E37";
                    }
                    else if (val < -1.0E37)
                    {
                        s += "-1E37";
                    }
                    else
                    {
                        s += val.ToString();
                    }
                    break;

                case Autodesk.Revit.DB.StorageType.String:
                    // Backslashes are escaped for both string layers before quotes, so that the
                    // backslashes added for quotes are not doubled again. Apostrophes and line
                    // breaks become spaces.
                    string param_val = (_parameter.AsString() ?? "")
                            .Replace("\\", "\\\\\\\\")
                            .Replace("\"", "\\\\\\\"")
                            .Replace('\'', ' ')
                            .Replace('\r', ' ')
                            .Replace('\n', ' ')
                            .Replace("\t", " ");
                    // The escaped text is wrapped in backslash-quotes like the name, giving for
                    // example \"Mark\":\"A-12\".
                    s += "\\\"" + param_val + "\\\"";
                    break;

                case Autodesk.Revit.DB.StorageType.ElementId:
                    // An element id is written as its bare integer, unquoted, for example
                    // \"Level\":311.
                    s += _parameter.AsElementId().IntegerValue.ToString();
                    break;
            }

            return s;
        }
    }

    public class BimInfo
    {
        /// <summary>
        /// These codes are public static fields rather than constants. The function field holds one
        /// of their values, 0 to 15.
        /// </summary>
        public static int STRUCTURE = 0;
        public static int STRUCTURE_1 = 1;
        public static int STRUCTURE_2 = 2;
        public static int STRUCTURE_3 = 3;
        public static int STRUCTURE_INTERIOR = 4;
        public static int STRUCTURE_INTERIOR_1 = 5;
        public static int STRUCTURE_INTERIOR_2 = 6;
        public static int STRUCTURE_INTERIOR_3 = 7;
        public static int INTERIOR = 8;
        public static int INTERIOR_1 = 9;
        public static int INTERIOR_2 = 10;
        public static int INTERIOR_3 = 11;
        public static int MEP = 12;
        public static int MEP_1 = 13;
        public static int MEP_2 = 14;
        public static int LANDSCAPE = 15;

        public BimInfo()
        {
            isFamily = false;
            category = "";
            family = "";
            type = "";
            parameters = new SortedDictionary<string, mxParameter>();
            level = "";
            fileName = "";
            function = STRUCTURE;
        }

        /// <summary>
        /// A SortedDictionary with the default string comparer enumerates in key order, not
        /// insertion order. Adding an existing key with Add throws.
        /// </summary>
        public SortedDictionary<string, mxParameter> parameters;
        public string category;
        public string family;
        public string type;
        public bool isFamily;
        public string level;
        public string fileName;
        /// <summary>
        /// Defaults to STRUCTURE (0) in the constructor.
        /// </summary>
        public int function;
    }
}
