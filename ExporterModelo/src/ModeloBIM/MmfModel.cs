using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Web.Script.Serialization;

namespace ModeloBIM
{
    /// <summary>
    /// The companion program's request: which document to open, where to write the export, and
    /// the optional shared parameter to create first.
    /// </summary>
    public class MmfProgram2Revit
    {
        public string inputPath;
        public string outputPath;
        public string definitionName;
        public string sharedParametersFilename;
        public string category;
        public string groupName;
    }

    /// <summary>
    /// A status reported back to the companion program.
    /// </summary>
    public class MmfRevit2Program
    {
        public int status;
        public string message;
    }

    /// <summary>
    /// The block shared with the companion program mx.rvt: two memory-mapped files backed by files
    /// in the temp folder, one for the request and one for the status. Each holds a 4-byte length
    /// followed by that many bytes of UTF-8 JSON.
    /// </summary>
    public class MmfModel
    {
        public const int Capacity = 65536;
        public static string RequestPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.request.mmf");
        public static string StatusPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.status.mmf");

        public static MmfProgram2Revit readMmf()
        {
            if (!File.Exists(RequestPath))
            {
                return null;
            }
            using (var mmf = MemoryMappedFile.CreateFromFile(RequestPath, FileMode.Open, null, Capacity))
            using (var accessor = mmf.CreateViewAccessor())
            {
                int length = accessor.ReadInt32(0);
                if (length <= 0)
                {
                    return null;
                }
                byte[] bytes = new byte[length];
                accessor.ReadArray(4, bytes, 0, length);
                return new JavaScriptSerializer().Deserialize<MmfProgram2Revit>(Encoding.UTF8.GetString(bytes));
            }
        }

        public static void writeMmf(int status, string message)
        {
            var value = new MmfRevit2Program { status = status, message = message };
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            using (var mmf = MemoryMappedFile.CreateFromFile(StatusPath, FileMode.OpenOrCreate, null, Capacity))
            using (var accessor = mmf.CreateViewAccessor())
            {
                accessor.WriteArray(4, bytes, 0, bytes.Length);
                accessor.Write(0, bytes.Length);
            }
        }
    }
}
