/*
 * Converts a Revit material node into an mxMaterial held in the scene, reusing any scene material
 * that has the same computed id so each colour and material combination is added once. When there
 * is no Material, get derives the id and colour from the node colour alone. Otherwise it takes the
 * diffuse colour and transparency from the appearance asset's preview XML, using
 * getRenderProperties, which walks operators through evaluateRenderProperty and getRenderProperty.
 * If the asset yields nothing, it falls back to the static MaterialDatabase and then to the
 * material colour. Tint and the material's transparency are applied afterwards. When render
 * appearance is requested, getRenderTextures reads bitmap properties and getImageInfo resolves the
 * file on disk and its pixel format, with textures shared through scene.textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System.Xml.XPath;
using BRINOFEN;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ExporterModelo
{
    class ParseMaterial
    {
        /// <summary>
        /// Lookup keyed by the sanitized material name, consulted only when the appearance asset
        /// yields no preview colour; each entry supplies a colour as an XYZ, a transparency and an
        /// optional texture file name.
        /// </summary>
        static private MaterialDatabase builtMaterials = new MaterialDatabase();

        /// <summary>
        /// Returns the scene material for a node, creating and registering it the first time its id
        /// is seen. With material == null only the node colour matters, and an invalid node colour
        /// hands back defaultMaterial.
        /// </summary>
        static public mxMaterial get(MaterialNode node, Material material, mxMaterial defaultMaterial, mxScene scene,
                                          string textureFolder, bool useRenderAppearance)
        {
            // The material colour drives shading either when the Material is flagged to use its
            // render appearance for shading or when the caller does not want render appearance at
            // all.
            bool bUseMaterialColour = (material == null ? false : material.UseRenderAppearanceForShading);
            bUseMaterialColour = (bUseMaterialColour || !useRenderAppearance);
            
            if (material == null)
            {
                if (node.Color.IsValid)
                {
                    Color col = node.Color;

                    // Packs the node colour into an id with blue in the middle and green last:
                    // R=200, G=100, B=50 gives 200*1000000 + 50*1000 + 100 = 200050100, and the
                    // name below uses the same order, "200_50_100".
                    int my_id = col.Red * 1000000 + col.Blue * 1000 + col.Green;
                    // An already registered material with this colour id is returned, so every
                    // node of the same colour shares one mxMaterial; SingleOrDefault throws if two
                    // scene materials carry the same id.
                    mxMaterial exi_mat = scene.materials.Cast<mxMaterial>().SingleOrDefault(m => m.id == my_id);
                    if (exi_mat != null) return exi_mat;

                    string my_name = col.Red + "_" + col.Blue + "_" + col.Green;

                    mxMaterial nodeMaterial = new mxMaterial()
                    {
                        id = my_id,
                        name = my_name,
                    };

                    nodeMaterial.diffuse[0] = col.Red / 255.0;
                    nodeMaterial.diffuse[1] = col.Green / 255.0;
                    nodeMaterial.diffuse[2] = col.Blue / 255.0;
                    // Stores one minus the node transparency, so a node transparency of 0.25 gives
                    // 0.75.
                    nodeMaterial.transparent = 1.0 - node.Transparency;

                    scene.materials.Add(nodeMaterial);
                    return nodeMaterial;
                }
                else
                {
                    // isUsed records that the caller's fallback material was handed out for at
                    // least one node.
                    defaultMaterial.isUsed = true;
                    return defaultMaterial;
                }
            }

            // material id/name
            int id = 0;
            // With the material colour in use, the id combines that colour with the element id, so
            // one material shown in different colours gets separate entries; otherwise the element
            // id alone is the key.
            if (bUseMaterialColour && node.Color.IsValid)
            {
                id = ((material.Color.Red * 1000000 + material.Color.Blue * 1000 + material.Color.Green) *
                                            1000000 + node.MaterialId.IntegerValue);
            }
            else
            {
                id = node.MaterialId.IntegerValue;
            }

            mxMaterial my_material = scene.materials.Cast<mxMaterial>().SingleOrDefault(m => m.id == id);
            if (my_material != null) return my_material;

            mxMaterial myMaterial = new mxMaterial();

            if (bUseMaterialColour && node.Color.IsValid)
            {
                myMaterial.id = ((material.Color.Red * 1000000 + material.Color.Blue * 1000 + material.Color.Green) *
                                            1000000 + node.MaterialId.IntegerValue);
                // The colour components are appended to the name in the same red, blue, green
                // order as the id.
                myMaterial.name = material.Name + "_" + material.Color.Red + "_" + material.Color.Blue + "_" + material.Color.Green;
            }
            else
            {
                myMaterial.id = node.MaterialId.IntegerValue;
                myMaterial.name = material.Name;
            }

            mxMaterial eMaterial = scene.materials.Cast<mxMaterial>().SingleOrDefault(m => m.id == myMaterial.id);
            if (eMaterial != null) return eMaterial;

            // The material is registered before its name, colour and texture are filled in; every
            // later assignment changes the object already held in scene.materials.
            scene.materials.Add(myMaterial);

            // replace "\" by "_" and quotes and tabs by spaces to make a valid string for the JSON file
            myMaterial.name = myMaterial.name.Replace('\\', '_').Replace('\"',' ').Replace("\t", " ");

            Asset theAsset = null;
            // An appearance override on the node takes precedence over the material's own
            // appearance asset.
            if (node.HasOverriddenAppearance)
            {
                theAsset = node.GetAppearanceOverride();
            } 
            else
            {
                theAsset = node.GetAppearance();
            }

            float[] val = null;
            string sourceName = "";
            string tSourceName = "";
            float trans, rough, metallic;
            // getRenderProperties returns true only when both the preview colour and the preview
            // alpha were evaluated. sourceName and tSourceName are filled even on partial success,
            // and sourceName later tells getRenderTextures which property to search for a bitmap.
            if (getRenderProperties(theAsset, out val, out sourceName, out trans, out tSourceName, out rough, out metallic) == true)
            {          
                for (int i = 0; i < 3; i++) myMaterial.diffuse[i] = val[i];
                myMaterial.transparent = trans;
            }
            else
            {
                Tuple<XYZ, float, string, string> mat_inf;
                // Default: color is not defined in the Revit-file material, then try and find the material in our predefined lib
                if (builtMaterials.materials.TryGetValue(myMaterial.name, out mat_inf) == true)
                {
                    // Library colours are used as given, as 0..1 components in X, Y and Z.
                    myMaterial.diffuse[0] = mat_inf.Item1.X;
                    myMaterial.diffuse[1] = mat_inf.Item1.Y;
                    myMaterial.diffuse[2] = mat_inf.Item1.Z;
                    myMaterial.transparent = mat_inf.Item2;

                    if (string.IsNullOrEmpty(mat_inf.Item3) == false)
                    {
                        // We have a texture 
                        mxTexture diffuseTexture = new mxTexture();
                        // The library texture name is lower-cased, the same convention
                        // getTextureInfo applies to bitmap paths.
                        diffuseTexture.filepath = mat_inf.Item3.ToLower();
                        diffuseTexture.mipmap = false;
                        diffuseTexture.wrapU = mxTexture.TextureWrapEnum.REPEAT;
                        diffuseTexture.wrapV = mxTexture.TextureWrapEnum.REPEAT;

                        // getImageInfo rewrites filepath to the resolved file and sets the format;
                        // its result is not checked, so when no file is found filepath keeps the
                        // library name.
                        getImageInfo(textureFolder, diffuseTexture);
                        // Library textures are shared by exact filepath, so materials that resolve
                        // to the same file point at one mxTexture.
                        mxTexture oldTexture = scene.textures.Cast<mxTexture>().SingleOrDefault(t => t.filepath == diffuseTexture.filepath);
                        if (oldTexture == null)
                        {
                            oldTexture = diffuseTexture;
                            scene.textures.Add(diffuseTexture);
                        }
                        myMaterial.texture = oldTexture;
                    }
                    // Only the library values are used
                    if (bUseMaterialColour == false) return myMaterial;
                } 
                else
                {
                    // Neither the asset nor the library supplied a colour, so a valid material
                    // colour is the last fallback; transparency is not touched in this branch.
                    if (material.Color.IsValid)
                    {
                        myMaterial.diffuse[0] = material.Color.Red / 255.0;
                        myMaterial.diffuse[1] = material.Color.Green / 255.0;
                        myMaterial.diffuse[2] = material.Color.Blue / 255.0;
                    }
                }
            }

            // Optionally, override render colours (and transparency) with material colour, if requested
            if (bUseMaterialColour)
            {
                if (material.Color.IsValid)
                {
                    myMaterial.diffuse[0] = material.Color.Red / 255.0;
                    myMaterial.diffuse[1] = material.Color.Green / 255.0;
                    myMaterial.diffuse[2] = material.Color.Blue / 255.0;
                }
                // Material.Transparency is a 0-100 percentage, so 30 becomes (100 - 30) * 0.01 =
                // 0.7.
                myMaterial.transparent = (100 - material.Transparency) * 0.01;
            }

            // Check if tint colour is specified
            try
            {
                // When the tint properties are absent, FindByName or the cast yields null and the
                // exception is swallowed, leaving the colour unchanged.
                bool useTint = (theAsset.FindByName("common_Tint_toggle") as AssetPropertyBoolean).Value;
                if (useTint)
                {
                    IList<double> tint = (theAsset.FindByName("common_Tint_color") as AssetPropertyDoubleArray4d).GetValueAsDoubles(); ;
                    // The tint multiplies each channel, so a diffuse of 0.8 with a tint of 0.5
                    // becomes 0.4.
                    myMaterial.diffuse[0] *= (float)tint[0];
                    myMaterial.diffuse[1] *= (float)tint[1];
                    myMaterial.diffuse[2] *= (float)tint[2];                    
                }               
            }
            catch (Exception) { }

            // get transparency
            double transparency = (100 - material.Transparency) * 0.01;            
            // The smaller value wins: 0.7 from the material against 0.9 from the asset keeps 0.7.
            myMaterial.transparent = Math.Min(transparency, myMaterial.transparent);

            if (useRenderAppearance)
            {
                // textures
                mxTexture diffuseTexture = null;
                mxTexture bumpTexture = null;
                // sourceName names the asset property that supplied the diffuse colour, and the
                // diffuse bitmap is searched on that property.
                getRenderTextures(theAsset, textureFolder, sourceName, tSourceName, out diffuseTexture, out bumpTexture);
                if (diffuseTexture != null)
                {
                    // Diffuse textures are matched by file name only, so the same bitmap resolved
                    // through different folders is shared.
                    mxTexture oldTexture = scene.textures.Cast<mxTexture>().SingleOrDefault(t => 
                                        Path.GetFileName(t.filepath) == Path.GetFileName(diffuseTexture.filepath));
                    if (oldTexture == null)
                    {
                        oldTexture = diffuseTexture;
                        scene.textures.Add(diffuseTexture);
                    }
                    myMaterial.texture = oldTexture;
                }
            }

            return myMaterial;
        }

        /// <summary>
        /// Resolves texture.filepath to an existing file, then reads the image's size and bit depth
        /// to choose the format. It tries the three numbered subfolders of the shared texture
        /// library first, then documentPath, then the path as given. It returns false when no file
        /// is found or the image information cannot be read.
        /// </summary>
        static private bool getImageInfo(string documentPath, mxTexture texture)
        {
            // shared Autodesk texture library path
            string revitTexPath = "C:\\Program Files (x86)\\Common Files\\Autodesk Shared\\Materials\\Textures";

            string liblocation_1 = "\\1\\Mats\\";
            string liblocation_2 = "\\2\\Mats\\";
            string liblocation_3 = "\\3\\Mats\\";

            // Only the file name is used for the library and document lookups, so any folder in
            // the stored path matters only in the last fallback.
            string cur_file_name = Path.GetFileName(texture.filepath);
            string tex_path = string.Empty;
            if (File.Exists(revitTexPath + liblocation_1 + cur_file_name)) 
            {
                tex_path = (revitTexPath + liblocation_1 + cur_file_name);
            }
            else if (File.Exists(revitTexPath + liblocation_2 + cur_file_name))
            {
                tex_path = (revitTexPath + liblocation_2 + cur_file_name);
            }
            else if (File.Exists(revitTexPath + liblocation_3 + cur_file_name))
            {
                tex_path = (revitTexPath + liblocation_3 + cur_file_name);
            }
            else
            {
                string documentTexture = Path.Combine(documentPath, cur_file_name);

                if (File.Exists((documentTexture))) tex_path = (documentTexture);
                else if (File.Exists(texture.filepath)) tex_path = (texture.filepath);
                else return false;
            }
            // filepath is overwritten only once a file has been found; on failure it keeps its
            // previous value.
            texture.filepath = tex_path;

            // depth starts at 24, but GetImageInfo assigns it through its out parameter before it
            // is read.
            int depth = 24;
            int width = 0, height = 0;
            if ( mxImage.GetImageInfo( texture.filepath, out width, out height, out depth) == true )
            {
                // A .jpg name or a depth of 24 gives RGB, and a .png of any other depth gives
                // RGBA; any other combination leaves format as it was.
                if (tex_path.LastIndexOf(".jpg") != -1 || depth == 24)
                {
                    texture.format = mxTexture.TextureFormatEnum.RGB;
                }
                else if (texture.filepath.LastIndexOf(".png") != -1)
                {
                    texture.format = mxTexture.TextureFormatEnum.RGBA;
                }

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Reads a named asset property into val. Double1 fills val[0], Double4 fills the first
        /// three channels, and enumerations and integers fill val[0] with the value plus 0.5.
        /// sourceName is set whenever the property exists, even if its type is not handled and
        /// false is returned.
        /// </summary>
        static private bool getRenderPropertyValue(Asset theAsset, string name, float[] val, ref string sourceName)
        {
            AssetProperty theProperty = theAsset.FindByName(name);
            if (theProperty != null)
            {
                sourceName = name;

                if (theProperty.Type == AssetPropertyType.Double1)
                {
                    AssetPropertyDouble curAsset = theProperty as AssetPropertyDouble;
                    val[0] = (float)curAsset.Value;
                    return true;
                }
                else if (theProperty.Type == AssetPropertyType.Double4)
                {
                    AssetPropertyDoubleArray4d curAsset = theProperty as AssetPropertyDoubleArray4d;
                    IList<double> values = curAsset.GetValueAsDoubles();
                    val[0] = (float)values[0];
                    val[1] = (float)values[1];
                    val[2] = (float)values[2];
                    return true;
                }
                else if (theProperty.Type == AssetPropertyType.Enumeration)
                {
                    AssetPropertyEnum curAsset = theProperty as AssetPropertyEnum;
                    // The 0.5 offset lets a later (int) truncation recover the exact value, as
                    // SwitchOperator does: enum value 2 becomes 2.5 and truncates back to 2.
                    val[0] = curAsset.Value + 0.5f;
                    return true;
                }
                else if (theProperty.Type == AssetPropertyType.Integer)
                {
                    AssetPropertyInteger curAsset = theProperty as AssetPropertyInteger;
                    val[0] = curAsset.Value + 0.5f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Evaluates the first child the iterator yields that is map_constant, map_interface or
        /// map_operator. A constant is copied from the dictionary, an interface reads an asset
        /// property and an operator recurses; other children are skipped, and an exhausted iterator
        /// gives false.
        /// </summary>
        static private bool evaluateRenderProperty(XPathNavigator xNav, XPathNodeIterator nodeIter, Asset theAsset,
                                              IDictionary<string, Tuple<float, float, float>> constants, string destination,
                                              float[] val, ref string sourceName)
        {
            while (nodeIter.MoveNext())
            {
                string source = nodeIter.Current.GetAttribute("source", "");

                if (nodeIter.Current.Name.Equals("map_constant"))
                {
                    // An unknown constant name throws KeyNotFoundException, which
                    // getRenderProperties catches, so the whole evaluation then reports false.
                    val[0] = constants[source].Item1;
                    val[1] = constants[source].Item2;
                    val[2] = constants[source].Item3;
                    return true;
                }
                else if (nodeIter.Current.Name.Equals("map_interface"))
                {
                    return getRenderPropertyValue(theAsset, source, val, ref sourceName);
                }
                else if (nodeIter.Current.Name.Equals("map_operator"))
                {
                    // A destination passed in from the caller wins; only when none is passed does
                    // the node's own destination attribute choose which output a later
                    // EvaluateColor operator follows.
                    if (string.IsNullOrEmpty(destination) == true)
                    {
                        destination = nodeIter.Current.GetAttribute("destination", "");
                    }

                    return getRenderProperty(xNav, theAsset, constants, source, destination, val, ref sourceName);
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the operator named source in the implementation XML and evaluates it according
        /// to its function attribute, recursing through evaluateRenderProperty for its inputs.
        /// </summary>
        static private bool getRenderProperty(XPathNavigator xNav, Asset theAsset, IDictionary<string, Tuple<float, float, float>> constants,
                                        string source, string destination, float[] val, ref string sourceName)
        {
            string opString = "/implementation/operator[@name='" + source + "']";
            XPathNodeIterator nodeIter = xNav.Select(opString);
            string function = "";
            // If several operators share the name, the function of the last one found is used;
            // with none, function stays empty.
            while (nodeIter.MoveNext())
            {
                function = nodeIter.Current.GetAttribute("function", "");
            }

            if (function.Equals("AssignOp"))
            {
                // An assignment simply evaluates the operator's first usable child.
                nodeIter = xNav.Select(opString + "/*");
                return evaluateRenderProperty(xNav, nodeIter, theAsset, constants, destination, val, ref sourceName);
            }
            else if (function.Equals("SubstractOp"))
            {
                // The X input and the Y input are evaluated separately and subtracted per channel,
                // e.g. (1,1,1) - (0.2,0.3,0.4) = (0.8,0.7,0.6); both inputs must succeed.
                XPathNodeIterator nodeIter1 = xNav.Select(opString + "/*[@destination='X']");
                XPathNodeIterator nodeIter2 = xNav.Select(opString + "/*[@destination='Y']");

                float[] v1 = new float[3];
                float[] v2 = new float[3];
                if (evaluateRenderProperty(xNav, nodeIter1, theAsset, constants, destination, v1, ref sourceName) &&
                    evaluateRenderProperty(xNav, nodeIter2, theAsset, constants, destination, v2, ref sourceName))
                {
                    val[0] = v1[0] - v2[0];
                    val[1] = v1[1] - v2[1];
                    val[2] = v1[2] - v2[2];
                    return true;
                }
            }
            else if (function.Equals("EvaluateColor"))
            {
                // Only the input whose destination matches the requested output is followed, e.g.
                // color or alpha.
                nodeIter = xNav.Select(opString + "/*[@destination='" + destination + "']");
                return evaluateRenderProperty(xNav, nodeIter, theAsset, constants, destination, val, ref sourceName);
            }
            else if (function.Equals("SwitchOperator"))
            {
                nodeIter = xNav.Select(opString + "/*[@destination='switch']");
                if (evaluateRenderProperty(xNav, nodeIter, theAsset, constants, destination, val, ref sourceName) == false)
                    return false;
                // The switch value carries the +0.5 offset from getRenderPropertyValue, so 1.5
                // truncates to 1 and selects case_1.
                int index = (int)val[0];

                nodeIter = xNav.Select(opString + "/*[@destination='case_" + Convert.ToString(index) + "']");
                return evaluateRenderProperty(xNav, nodeIter, theAsset, constants, destination, val, ref sourceName);
            }
            else
            {
                // Any other function, including an empty one when no operator matched, treats
                // source as an asset property name.
                return getRenderPropertyValue(theAsset, source, val, ref sourceName);
            }
            return false;
        }

        /// <summary>
        /// Returns the source-name of the diffuse item in the asset,
        /// and if available also the transparency.
        /// </summary>
        /// <param name="theAsset">asset of the material</param>
        /// <param name="diffuse">Diffuse material color</param>
        /// <param name="diffuseSource">Name of the asset property that defines the diffuse color</param>
        /// <param name="transparent">Material transparency (1.0 -> transparent, 0.0 -> not)</param>
        /// <param name="transparentSource">Name of the asset property that defines the transparency</param>
        static public bool getRenderProperties(Asset theAsset, out float[] diffuse, out string diffuseSource, out float transparent, out string transparentSource,
                                         out float roughness, out float metallic)
        {
            // Every out parameter is assigned here first, so each one has a value even when the
            // XML cannot be read.
            diffuse = new float[3];
            diffuse[0] = 0.0f;
            diffuse[1] = 0.0f;
            diffuse[2] = 0.0f;
            transparent = 1.0f;
            roughness = 0.8f;
            metallic = 0.5f;
            diffuseSource = "";
            transparentSource = "";

            // materialType is computed here but only read by getRenderTextures' own copy of the
            // same expression.
            string materialType = theAsset.Name.Replace("Schema", "").ToLower();
            try
            {
                // ImplementationPreview names the preview implementation XML for the asset; if it
                // is missing, the null cast throws, the exception is swallowed and false is
                // returned.
                AssetPropertyString imPreView = theAsset.FindByName("ImplementationPreview") as AssetPropertyString;
                string previewLib = imPreView.Value;

                if (string.IsNullOrEmpty(previewLib) == true) return false;

                // The XML is loaded from a fixed folder of the shared material library, combined
                // with the file name taken from the asset.
                XPathDocument xPathDoc = new XPathDocument(@"c:\\Program Files (x86)\\Common Files\\Autodesk Shared\\Materials\2021\\assetlibrary_base.fbm\\" + previewLib);
                XPathNavigator xNav = xPathDoc.CreateNavigator();

                // Constants are collected first because map_constant nodes refer to them by name.
                // A float constant is spread to all three channels, so 0.5 becomes (0.5, 0.5,
                // 0.5), and a duplicate name makes Add throw, which ends in false.
                Dictionary<string, Tuple<float, float, float>> constants = new Dictionary<string, Tuple<float, float, float>>();
                XPathNodeIterator nodeIter = xNav.Select("/implementation/constants/*");
                while (nodeIter.MoveNext())
                {
                    if (nodeIter.Current.Name.Equals("float"))
                    {
                        string name = nodeIter.Current.GetAttribute("name", "");
                        float v = float.Parse(nodeIter.Current.GetAttribute("val", ""), CultureInfo.InvariantCulture);
                        Tuple<float, float, float> value = new Tuple<float, float, float>(v, v, v);
                        constants.Add(name, value);
                    }
                    else if (nodeIter.Current.Name.Equals("color"))
                    {
                        string name = nodeIter.Current.GetAttribute("name", "");
                        float r = float.Parse(nodeIter.Current.GetAttribute("valR", ""), CultureInfo.InvariantCulture);
                        float g = float.Parse(nodeIter.Current.GetAttribute("valG", ""), CultureInfo.InvariantCulture);
                        float b = float.Parse(nodeIter.Current.GetAttribute("valB", ""), CultureInfo.InvariantCulture);
                        Tuple<float, float, float> value = new Tuple<float, float, float>(r, g, b);
                        constants.Add(name, value);
                    }
                }

                float[] con = new float[3];
                // The preview colour binding is evaluated for destination color, and each channel
                // is clamped to 0..1, so 1.2 becomes 1.0 and -0.1 becomes 0.
                nodeIter = xNav.Select("/implementation/bindings[@target='previewcolor']/*[@destination='color']");
                bool bDiffuse = evaluateRenderProperty(xNav, nodeIter, theAsset, constants, "color", con, ref diffuseSource);
                diffuse[0] = Math.Min( Math.Max(con[0], 0.0f), 1.0f);
                diffuse[1] = Math.Min( Math.Max(con[1], 0.0f), 1.0f);
                diffuse[2] = Math.Min( Math.Max(con[2], 0.0f), 1.0f);

                nodeIter = xNav.Select("/implementation/bindings[@target='previewcolor']/*[@destination='alpha']");
                // con is reused for alpha and only its first channel is read, which a Double1
                // value or a float constant supplies.
                bool bTransparency = evaluateRenderProperty(xNav, nodeIter, theAsset, constants, "alpha", con, ref transparentSource);
                transparent = con[0];

                // The non-short-circuit & does not matter here since both evaluations have already
                // run; true needs both to have succeeded.
                if (bDiffuse & bTransparency) return true;
            }
            catch (Exception) 
            {
            }
            return false;
        }

        /// <summary>
        /// Fills a texture from a unified-bitmap property set: file name, scaling, rotation, wrap
        /// and mipmap flags. A missing bitmap, scale or real-world size property throws and yields
        /// false; the rotation, wrap and mipmap properties are optional.
        /// </summary>
        static public bool getTextureInfo(AssetProperties properties, mxTexture texture)
        {
            try
            {
                string bitmap = (properties.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString).Value.ToString();
                // The bitmap string may hold several paths separated by '|'; only the part after
                // the last one is kept, lower-cased.
                int last = bitmap.LastIndexOf('|');
                if (last == -1)
                {
                    texture.filepath = bitmap.ToLower();
                }
                else
                {
                    texture.filepath = bitmap.Substring(last + 1).ToLower();
                }

                AssetPropertyDouble uScale = properties.FindByName("texture_UScale") as AssetPropertyDouble;
                // Scaling is divided rather than set, so it compounds with the texture's current
                // value: starting at 1, a UScale of 2 and a real-world width of 4 feet give 1 / 2
                // / 4 = 0.125.
                texture.scalingU /= uScale.Value;

                AssetPropertyDouble vScale = properties.FindByName("texture_VScale") as AssetPropertyDouble;
                texture.scalingV /= vScale.Value;

                double real_scale = convert2feet(properties.FindByName("texture_RealWorldScaleX") as AssetPropertyDistance);
                texture.scalingU /= real_scale;

                real_scale = convert2feet(properties.FindByName("texture_RealWorldScaleY") as AssetPropertyDistance);
                texture.scalingV /= real_scale;

                AssetPropertyDouble wAngle = properties.FindByName("texture_WAngle") as AssetPropertyDouble;
                if (wAngle != null)
                {
                    // The rotation is written into the 3x3 transform, and clearing isIdentity
                    // makes ParseMesh apply that transform to each UV.
                    mxMatrix.rotateMatrix3x3((float)wAngle.Value, texture.transform);
                    texture.isIdentity = false;
                }

                AssetPropertyBoolean uRepeat = properties.FindByName("texture_URepeat") as AssetPropertyBoolean;
                // Wrap modes are only switched to REPEAT; a false or absent flag leaves the
                // current mode.
                if (uRepeat != null && uRepeat.Value == true)
                {
                    texture.wrapU = mxTexture.TextureWrapEnum.REPEAT;
                }
                AssetPropertyBoolean vRepeat = properties.FindByName("texture_VRepeat") as AssetPropertyBoolean;
                if (vRepeat != null && vRepeat.Value == true)
                {
                    texture.wrapV = mxTexture.TextureWrapEnum.REPEAT;
                }

                AssetPropertyBoolean useMipMap = properties.FindByName("UseMipMap") as AssetPropertyBoolean;
                if (useMipMap != null)
                {
                    texture.mipmap = useMipMap.Value;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds bitmap textures connected to the diffuse property and to the schema's bump map
        /// property. Each out parameter is null when there is no UnifiedBitmapSchema connection or
        /// when its texture info or file cannot be resolved.
        /// </summary>
        static public void getRenderTextures(Asset theAsset, string documentPath, string diffuseSource, string transparentSource, 
                  out mxTexture diffuseTexture, out mxTexture bumpTexture)
        {
            diffuseTexture = null;
            AssetProperty diffuseColor = theAsset.FindByName(diffuseSource);
            if (diffuseColor != null)
            {
                // Only the first connected property set named UnifiedBitmapSchema is used.
                AssetProperties properties = diffuseColor.GetAllConnectedProperties().Where(p => p.Name == "UnifiedBitmapSchema")
                                                    .FirstOrDefault() as AssetProperties;
                if (properties != null)
                {
                    diffuseTexture = new mxTexture();
                    if (properties == null ||
                        !getTextureInfo(properties, diffuseTexture) ||
                        !getImageInfo(documentPath, diffuseTexture))
                    {
                        diffuseTexture = null;
                    }
                }
            }

            bumpTexture = null;
            // The bump property name derives from the asset name, so an asset named GenericSchema
            // is searched for generic_bump_map.
            string materialType = theAsset.Name.Replace("Schema", "").ToLower();
            AssetProperty bumpMap = theAsset.FindByName(materialType + "_bump_map");
            if (bumpMap != null)
            {
                AssetProperties properties = bumpMap.GetAllConnectedProperties().Where(p => p.Name == "UnifiedBitmapSchema")
                                                    .FirstOrDefault() as AssetProperties;
                bumpTexture = new mxTexture();
                if (properties == null || !getTextureInfo(properties, bumpTexture) || !getImageInfo(documentPath, bumpTexture))
                {
                    bumpTexture = null;
                }
            }
        }

        /// <summary>
        /// Converts a real-world distance to feet: 6 inches give 0.5, 1 m gives 3.2808 and 30 cm
        /// gives about 0.984. Unknown units throw, which getTextureInfo turns into false.
        /// </summary>
        static private double convert2feet(AssetPropertyDistance val)
        {
            double result = 1.0;
            if (val.GetUnitTypeId() == UnitTypeId.Feet) result = val.Value;
            else if (val.GetUnitTypeId() == UnitTypeId.Inches || val.GetUnitTypeId() == UnitTypeId.FractionalInches) result = val.Value/12.0;
            else if (val.GetUnitTypeId() == UnitTypeId.Meters) result = val.Value*3.2808;
            else if (val.GetUnitTypeId() == UnitTypeId.Centimeters) result = val.Value * 3.2808 * 0.01;
            else if (val.GetUnitTypeId() == UnitTypeId.Millimeters) result = val.Value * 3.2808 * 0.001;
            else throw new Exception("unknown distance unit.");
            return result;
        }
    }
}
