/*
 * Builds a fixed, name-keyed table of material presets, filled in the constructor and then read
 * through the public materials dictionary. Each value is a four-item tuple. Item1 is a Revit XYZ
 * whose components here all lie between 0 and 1. Item2 is a float that is 1 for most entries and
 * between 0.05 and 0.92 for the rest. Item3 is a .png file name or an empty string, and Item4 is
 * empty in every entry. Nothing is read from disk, so each new MaterialDatabase holds the same 79
 * entries.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ExporterModelo {
  /// <summary>
  /// The class has no lookup method; readers index or call TryGetValue on materials directly.
  /// </summary>
  public class MaterialDatabase {
    /// <summary>
    /// The field is public and mutable, so any holder can add, replace or remove entries after
    /// construction. The default string comparer makes keys case-sensitive and ordinal, so
    /// "Cleansteel" and "Clean Steel" are separate entries with different values.
    /// </summary>
    public Dictionary<string, System.Tuple<XYZ, float, string, string>> materials;
    public MaterialDatabase() {
      // Dictionary.Add throws ArgumentException on a key that is already present, so every name
      // below must be unique or the constructor fails partway.
      materials = new Dictionary<string, System.Tuple<XYZ, float, string, string>>();

      // This is the only entry built from double literals. The others pass float literals, which
      // C# widens to double for the XYZ constructor, so their components carry float rounding:
      // 0.600000024f becomes about 0.6000000238.
      materials.Add("默认屋顶", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.4980392156862745, 0.4980392156862745, 0.4980392156862745), 1.000000000f, "", ""));
      // The first two keys are in non-Latin script and match only an identical string; Item3 holds
      // a bare file name with no directory part.
      materials.Add("瓦片-筒瓦", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.752941191f, 0.752941191f, 0.752941191f), 1.000000000f, "Thermal_Moisture.Roof.Tiles.Spanish.png", ""));
      materials.Add("00_T10-GL-1", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.898039222f, 0.898039222f, 0.898039222f), 1.000000000f, "", ""));
      materials.Add("00_T10-GR-1", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.600000024f, 0.600000024f, 0.600000024f), 1.000000000f, "", ""));
      // Same tuple values as "Aluminum 1100-H14", so equal values do not imply equal names.
      materials.Add("00_T10-MTL-1", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.235294119f, 0.215686277f, 0.196078435f), 1.000000000f, "", ""));
      // Shares every item with "Door - Panel", "Sash" and "Wood - Birch".
      materials.Add("00_T10-WD-1", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.894117653f, 0.670588255f, 0.501960814f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Red Birch.png", ""));

      // The Latin-named entries start here. They are listed roughly, not strictly, alphabetically,
      // and the order does not matter for lookups, since Dictionary does not promise to enumerate
      // in insertion order.
      materials.Add("Aluminum 1100-H14", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.235294119f, 0.215686277f, 0.196078435f), 1.000000000f, "", ""));
      // Together with the next two lines, these are the first entries with Item2 below 1, here
      // 0.15, and all three share the same XYZ.
      materials.Add("Black Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.925490201f, 0.941176474f, 0.937254906f), 0.150000006f, "", ""));
      materials.Add("Black Glass Pan", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.925490201f, 0.941176474f, 0.937254906f), 0.150000006f, "", ""));
      materials.Add("Black Plastic", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.925490201f, 0.941176474f, 0.937254906f), 0.150000006f, "", ""));
      materials.Add("Chair wood", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.411764711f, 0.407843292f, 0.407843292f), 1.000000000f, "", ""));
      materials.Add("Cleansteel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      materials.Add("Clean Steel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      materials.Add("Concrete - Cast In Situ", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.749019623f, 0.698039234f, 0.678431392f), 1.000000000f, "", ""));
      // Item3 need not describe the material; here it is a numeric file name.
      materials.Add("Concrete - Precast Concrete", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.541176498f, 0.560784340f, 0.552941203f), 1.000000000f, "124.png", ""));
      // The 0.313725501 grey with Item2 1 and no file name is shared by "Default", "Default
      // Floor", "Cleansteel", "Flower", "Lighting" and "Structure - Timber Joist/Rafter Layer".
      materials.Add("Default", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      materials.Add("Default Floor", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      // Same values as "00_T10-GR-1" and "Rubber".
      materials.Add("Default Wall", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.600000024f, 0.600000024f, 0.600000024f), 1.000000000f, "", ""));
      materials.Add("Door - Frame", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.600000024f, 0.298039228f, 0.168627456f), 1.000000000f, "", ""));
      materials.Add("Door - Panel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.894117653f, 0.670588255f, 0.501960814f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Red Birch.png", ""));
      materials.Add("Finishes - Interior - Plasterboard", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.956862748f, 0.956862748f, 0.956862748f), 1.000000000f, "", ""));
      materials.Add("Finishes - Interior - Gypsum Wall Board", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.639215708f, 0.717647076f, 0.807843149f), 1.000000000f, "", ""));
      materials.Add("Flower", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      materials.Add("Green Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.674509823f, 0.796078444f, 0.733333349f), 0.0500000007f, "", ""));
      // Same XYZ as "Default" but with an Item3 file name, so entries cannot be told apart by
      // Item1 alone.
      materials.Add("Herman Miller - Veneer OU Walnut", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Walnut.png", ""));
      materials.Add("Herman Miller - Veneer UX Walnut on Cherry", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.439215690f, 0.196078435f, 0.149019614f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Walnut.png", ""));
      materials.Add("Herman Miller - Veneer Z5 Maple", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.572549045f, 0.470588237f, 0.380392164f), 1.000000000f, "", ""));
      // The glass entries that follow break alphabetical order; their Item2 is either 0.15 or
      // 0.05.
      materials.Add("Juice", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.760784328f, 0.615686297f, 0.486274511f), 0.0500000007f, "", ""));
      materials.Add("Glass - SolarWorld - Tempered Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.858823538f, 0.858823538f, 0.858823538f), 0.150000006f, "", ""));
      materials.Add("Glass - Transparent", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.854901969f, 0.890196085f, 0.878431380f), 0.150000006f, "", ""));
      materials.Add("Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.898039222f, 0.898039222f, 0.898039222f), 0.0500000007f, "", ""));
      materials.Add("Glass - Crystal Wine Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.866666675f, 0.866666675f, 0.866666675f), 0.0500000007f, "", ""));
      // Differs from "Glass - Transparent" only in the name's punctuation and in its XYZ.
      materials.Add("Glass, Clear Glazing", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.937254906f, 0.941176474f, 0.937254906f), 0.150000006f, "", ""));
      materials.Add("Lighting", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      // The next line reuses the same XYZ, Item2 and Item3.
      materials.Add("Masonry - Brick", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.325490206f, 0.180392161f, 0.207843140f), 1.000000000f, "Brick_Non_Uniform_Running_Burgundy.png", ""));
      materials.Add("Masonry - Brick Soldier Course", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.325490206f, 0.180392161f, 0.207843140f), 1.000000000f, "Brick_Non_Uniform_Running_Burgundy.png", ""));
      materials.Add("Masonry - Concrete Blocks", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.596078455f, 0.603921592f, 0.541176498f), 1.000000000f, "CMU_Running_200x400_Gray.png", ""));
      materials.Add("Masonry - Stone", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.458823532f, 0.470588237f, 0.458823532f), 1.000000000f, "slate.roof.grey.png", ""));
      // The 0.956862748 grey is shared by "Metal 1", "Metal 2", "Metal - Aluminum", "Metal -
      // Chrome" and "Finishes - Interior - Plasterboard".
      materials.Add("Metal 1", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.956862748f, 0.956862748f, 0.956862748f), 1.000000000f, "", ""));
      materials.Add("Metal 2", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.956862748f, 0.956862748f, 0.956862748f), 1.000000000f, "", ""));
      materials.Add("Metal - Aluminum", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.956862748f, 0.956862748f, 0.956862748f), 1.000000000f, "", ""));
      materials.Add("Metal - Bronze,LightBrush", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.411764711f, 0.301960796f, 0.227450982f), 1.000000000f, "", ""));
      materials.Add("Metal - Chrome", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.956862748f, 0.956862748f, 0.956862748f), 1.000000000f, "", ""));
      materials.Add("Metal - Paint Finish - Ivory,Glossy", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.847058833f, 0.847058833f, 0.800000012f), 1.000000000f, "", ""));
      materials.Add("Metal - SolarWorld - BackSheet - White", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.901960790f, 0.913725495f, 0.921568632f), 1.000000000f, "", ""));
      materials.Add("Metal - SolarWorld - Support Framing - Silver", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.337254912f, 0.333333343f, 0.333333343f), 1.000000000f, "Steelplt.png", ""));
      // The 0.741176486 XYZ with no file name also appears under "Clean Steel", "Metal - Stainless
      // Steel", "Metal - Stainless Steel, Polished", "Stainless Steel" and "Steel, 45-345".
      materials.Add("Metal - Stainless", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      materials.Add("Metal - Stainless Steel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      materials.Add("Metal - Stainless Steel, Polished", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      materials.Add("Metal - Paint Finish - Dark Gray, Matte", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.0666666701f, 0.0666666701f, 0.0666666701f), 1.000000000f, "", ""));
      // The next three steel entries share these values; "Metal - Steel - 345 MPa" differs.
      materials.Add("Metal - Steel, Polished", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.674509823f, 0.584313750f, 0.513725519f), 1.000000000f, "", ""));
      materials.Add("Metal - Steel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.674509823f, 0.584313750f, 0.513725519f), 1.000000000f, "", ""));
      materials.Add("Metal - Steel - ASTM A53", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.674509823f, 0.584313750f, 0.513725519f), 1.000000000f, "", ""));
      materials.Add("Metal - Steel - ASTM A992", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.674509823f, 0.584313750f, 0.513725519f), 1.000000000f, "", ""));
      materials.Add("Metal - Steel - 345 MPa", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.0392156877f, 0.0392156877f, 0.0392156877f), 1.000000000f, "", ""));
      // The only entry whose XYZ has two zero components and one non-zero component.
      materials.Add("Red Vase", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.698039234f, 0.000000000f, 0.000000000f), 1.000000000f, "", ""));
      materials.Add("Rubber", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.600000024f, 0.600000024f, 0.600000024f), 1.000000000f, "", ""));
      materials.Add("Roofing - Asphalt", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.411764711f, 0.407843292f, 0.407843292f), 1.000000000f, "", ""));
      materials.Add("Roofing - Asphalt Shingle", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.529411793f, 0.529411793f, 0.529411793f), 1.000000000f, "Thermal_ Moisture.Shingles.Rectangle.png", ""));
      materials.Add("Sash", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.894117653f, 0.670588255f, 0.501960814f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Red Birch.png", ""));
      materials.Add("Site - Asphalt", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.105882354f, 0.105882354f, 0.105882354f), 1.000000000f, "Concrete.Cast_In_Place.Exposed.Aggregate.Coarse6.png", ""));
      materials.Add("Site - Earth", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.164705887f, 0.105882354f, 0.0588235296f), 1.000000000f, "Sitework.Planting.Gravel.Mixed.png", ""));
      materials.Add("SH_Aluminum, Anodized Black", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.0196078438f, 0.0196078438f, 0.0196078438f), 1.000000000f, "", ""));
      materials.Add("SH_Metal - Steel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.400000006f, 0.396078438f, 0.396078438f), 1.000000000f, "", ""));
      materials.Add("Stainless Steel", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      // The only entry that combines an Item2 below 1 with an Item3 file name.
      materials.Add("Stem", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.596078455f, 0.607843161f, 0.501960814f), 0.0500000007f, "Sitework.Planting.Grass.Thick.Light Rye.png", ""));
      materials.Add("Steel, 45-345", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.741176486f, 0.733333349f, 0.725490212f), 1.000000000f, "", ""));
      materials.Add("Structure - Timber Joist/Rafter Layer", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.313725501f, 0.313725501f, 0.313725501f), 1.000000000f, "", ""));
      // Every XYZ component is 0 and Item2 is 0.05.
      materials.Add("TV - Screen", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.000000000f, 0.000000000f, 0.000000000f), 0.0500000007f, "", ""));
      // The only entry whose Item2 is 0.1.
      materials.Add("TV - Glass", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.615686297f, 0.615686297f, 0.615686297f), 0.100000001f, "", ""));
      // Same values as "Metal - Paint Finish - Dark Gray, Matte".
      materials.Add("TV - Black", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.0666666701f, 0.0666666701f, 0.0666666701f), 1.000000000f, "", ""));
      materials.Add("Wood_Walnut black", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.0274509807f, 0.0274509807f, 0.0274509807f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Walnut.png", ""));
      // Shares its XYZ with "Chair wood" and "Roofing - Asphalt" but has Item2 0.92, the only
      // value strictly between 0.15 and 1. Telling entries apart needs every item.
      materials.Add("Water", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.411764711f, 0.407843292f, 0.407843292f), 0.920000017f, "", ""));
      // "Wood", "Wood - Timber" and "Wood - Sheathing - Plywood" share all four items.
      materials.Add("Wood", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.917647064f, 0.780392170f, 0.576470613f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Pine.png", ""));
      materials.Add("Wood - Birch", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.894117653f, 0.670588255f, 0.501960814f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Red Birch.png", ""));
      // Reuses the Red Birch file name with its own XYZ, so one Item3 can belong to several
      // different XYZ values.
      materials.Add("Wood - Medium Brown", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.545098066f, 0.396078438f, 0.215686277f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Red Birch.png", ""));
      materials.Add("Wood - Cheery", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.913725495f, 0.717647076f, 0.568627477f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Cherry.png", ""));
      materials.Add("Wood - Timber", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.917647064f, 0.780392170f, 0.576470613f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Pine.png", ""));
      // The last Add; once it returns, materials.Count is 79.
      materials.Add("Wood - Sheathing - Plywood", System.Tuple.Create<XYZ, float, string, string>(new XYZ(0.917647064f, 0.780392170f, 0.576470613f), 1.000000000f, "Woods & Plastics.Finish Carpentry.Wood.Pine.png", ""));
    }
  }
}
