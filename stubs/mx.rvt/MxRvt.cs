// Stand-in for the companion program mx.rvt, which asks Revit for a direct upload: it writes its
// request into the block shared with the add-in and waits for the add-in's status. The add-in sees
// a process named "mx.rvt" at start (this assembly is named so) and answers through the block.
//
//   mono build/mx.rvt.exe [--timeout SECONDS] DOCUMENT OUTPUT [definitionName category groupName sharedParametersFile]
//
// The block is two memory-mapped files in the temp folder, ModeloBIM.request.mmf (written here) and
// ModeloBIM.status.mmf (written by the add-in), each 65536 bytes: an Int32 length, then that many
// bytes of UTF-8 JSON written by JavaScriptSerializer.
//
// Mono names a process after its executable file (/proc/PID/exe), so `mono mx.rvt.exe` would be
// "mono-sgen" to Process.GetProcessesByName. The build puts a copy of the Mono runtime named
// mx.rvt beside this assembly, and the program first replaces itself (execv, same process id,
// same output) with that copy running this assembly: from then on its process name is "mx.rvt".
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace MxRvt
{
    // Field names as the add-in reads them.
    public class Request
    {
        public string inputPath;
        public string outputPath;
        public string definitionName;
        public string sharedParametersFilename;
        public string category;
        public string groupName;
    }

    public class Status
    {
        public int status;
        public string message;
    }

    static class Program
    {
        const int Capacity = 65536;
        static readonly string RequestPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.request.mmf");
        static readonly string StatusPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.status.mmf");

        [DllImport("libc", SetLastError = true)]
        static extern int execv(string path, string[] argv);

        static int Main(string[] args)
        {
            RunAsMxRvt(args);

            int timeoutSeconds = 120;
            int first = 0;
            if (args.Length >= 2 && args[0] == "--timeout")
            {
                if (!int.TryParse(args[1], out timeoutSeconds) || timeoutSeconds <= 0)
                    return Usage();
                first = 2;
            }
            int count = args.Length - first;
            if (count < 2 || count > 6)
                return Usage();
            Func<int, string> arg = i => first + i < args.Length ? args[first + i] : null;

            // Revit runs in another folder: the paths are sent as full paths.
            var request = new Request
            {
                inputPath = Path.GetFullPath(arg(0)),
                outputPath = Path.GetFullPath(arg(1)),
                definitionName = arg(2),
                category = arg(3),
                groupName = arg(4),
                sharedParametersFilename = arg(5) == null ? null : Path.GetFullPath(arg(5)),
            };

            // An old status would look like the answer to this request.
            File.Delete(StatusPath);
            WriteRequest(request);

            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            string last = null;
            while (DateTime.UtcNow < deadline)
            {
                Status status = ReadStatus();
                if (status != null)
                {
                    string line = "status " + status.status + ": " + status.message;
                    if (line != last)
                    {
                        Console.WriteLine(line);
                        Console.Out.Flush();
                        last = line;
                    }
                    if (IsFinal(status))
                        return status.status == 0 ? 0 : 1;
                }
                Thread.Sleep(200);
            }
            Console.WriteLine("timed out after " + timeoutSeconds + " s without a final status");
            return 1;
        }

        // What the add-in writes: -1 "Converting" while the export runs (DirectUploadExporter, from
        // ExportContext), then 0 "Success", 4 (empty scene) or 2 (error). It also writes -1 with
        // another message, "<path> does not exist!" and "Can not handle Revit warnings.", and
        // after those nothing better comes (the document is never opened, or Revit is stuck on
        // warnings): so -1 is progress only with "Converting", and every other status is final.
        static bool IsFinal(Status status)
        {
            return !(status.status == -1 && status.message == "Converting");
        }

        static void WriteRequest(Request request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
            if (bytes.Length > Capacity - 4)
                throw new ArgumentException("The request is larger than the shared block.");
            using (var mmf = MemoryMappedFile.CreateFromFile(RequestPath, FileMode.OpenOrCreate, null, Capacity))
            using (var accessor = mmf.CreateViewAccessor())
            {
                accessor.WriteArray(4, bytes, 0, bytes.Length);
                accessor.Write(0, bytes.Length);
            }
        }

        // Null while there is no status yet, or while the add-in is half way through writing one
        // (the next poll reads it whole).
        static Status ReadStatus()
        {
            if (!File.Exists(StatusPath))
                return null;
            try
            {
                using (var mmf = MemoryMappedFile.CreateFromFile(StatusPath, FileMode.Open, null, Capacity))
                using (var accessor = mmf.CreateViewAccessor())
                {
                    int length = accessor.ReadInt32(0);
                    if (length <= 0 || length > Capacity - 4)
                        return null;
                    byte[] bytes = new byte[length];
                    accessor.ReadArray(4, bytes, 0, length);
                    return new JavaScriptSerializer().Deserialize<Status>(Encoding.UTF8.GetString(bytes));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Re-executes this program once under build/mx.rvt (the runtime copy); the variable
        // MXRVT_REEXEC marks the second run. (Asked from inside, Mono names its own process after
        // the main assembly, so GetCurrentProcess().ProcessName can't tell; other processes see
        // the executable's name.) Returns only if that can't be done; it then runs on as it is.
        static void RunAsMxRvt(string[] args)
        {
            if (Environment.GetEnvironmentVariable("MXRVT_REEXEC") != null)
                return;
            string assembly = typeof(Program).Assembly.Location;
            string runtime = Path.Combine(Path.GetDirectoryName(assembly), "mx.rvt");
            if (File.Exists(runtime) && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Environment.SetEnvironmentVariable("MXRVT_REEXEC", "1"); // never twice
                var argv = new string[args.Length + 3];
                argv[0] = "mx.rvt"; // the name ps and Mono (for a process it started) show
                argv[1] = assembly;
                args.CopyTo(argv, 2);
                execv(runtime, argv); // the last element stays null, as execv wants
            }
            Console.Error.WriteLine("warning: this process is not named mx.rvt, so the add-in will not see it (" + runtime + " missing?)");
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: mx.rvt.exe [--timeout SECONDS] DOCUMENT OUTPUT [definitionName category groupName sharedParametersFile]");
            return 2;
        }
    }
}
