/*
 * Holds an output path and a map of string options, both starting empty; the constructor sets
 * nothing else.
 */
namespace ExporterModelo
{
    using System.Collections.Generic;
    using System.IO.MemoryMappedFiles;
    using Autodesk.Revit.UI;
    public class MmfModel
    {
        public string outputPath = "";
        public Dictionary<string, string> option = new Dictionary<string, string>();

        public MmfModel()
        {
        }
    }
}
