/*
 * Holds export switches whose defaults the constructor sets: lines and render appearance on,
 * textures, BIM and MX3 off, and level of detail 1.
 */
namespace ExporterModelo
{
    public class ExportOptions
    {
        public bool ExportTextures { get; set; }

        public bool ExportLines { get; set; }

        public bool ExportBim { get; set; }

        public bool UseRenderAppearance { get; set; }

        public bool ExportMX3 { get; set; }

        public int ExportLOD { get; set; }

        public ExportOptions()
        {
            ExportTextures = false;
            ExportLines = true;
            ExportBim = false;
            ExportMX3 = false;
            UseRenderAppearance = true;
            ExportLOD = 1;
        }
    }
}
