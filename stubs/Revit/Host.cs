// Part of the Revit stand-in (see README.md): stands in for the Revit program itself: RevitHost
// starts the application, loads documents and runs an external command class the way Revit does
// when a button is pressed; Program is Revit.exe's command line around it. Mono names a process
// after its executable file: Program first re-executes itself (execv: same process id) under the
// copy of the Mono runtime the build puts beside it as "Revit", so other processes see "Revit".
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.Host
{
    public class RevitHost
    {
        public RevitHost() { UIControlledApplication = new UIControlledApplication(); }

        public UIControlledApplication UIControlledApplication { get; }
        public ControlledApplication ControlledApplication => UIControlledApplication.ControlledApplication;
        public Application Application => UIControlledApplication.Application;
        public Document ActiveDocument => Application.Active?.Document;

        /// <summary>Loads a document file (no events).</summary>
        public Document LoadDocument(string path) => Document.Load(path, Application);

        /// <summary>Makes the document the active one, with its active view.</summary>
        public void Activate(Document document) { Application.Active = new UIDocument(document); }

        /// <summary>Raises ApplicationInitialized, the Application as sender (Revit does when it has started).</summary>
        public void RaiseApplicationInitialized() => ControlledApplication.Raise(new ApplicationInitializedEventArgs());

        /// <summary>Finds the class in the add-in assembly beside Revit.exe (named after the class's
        /// namespace, else any assembly there), activates the document and runs the command.</summary>
        public Result RunCommand(Document document, string commandClass, out string message)
        {
            var command = Activator.CreateInstance(FindType(commandClass)) as IExternalCommand
                          ?? throw new ArgumentException(commandClass + " is not an external command.");
            return RunCommand(document, command, out message);
        }

        public Result RunCommand(Document document, IExternalCommand command, out string message)
        {
            Activate(document);
            var data = new ExternalCommandData(new UIApplication(Application), document.ActiveView);
            message = "";
            return command.Execute(data, ref message, new ElementSet());
        }

        static Type FindType(string name)
        {
            string dir = Path.GetDirectoryName(typeof(RevitHost).Assembly.Location);
            var parts = name.Split('.');
            var files = Enumerable.Range(1, parts.Length - 1).Reverse().Select(n => Path.Combine(dir, string.Join(".", parts.Take(n)) + ".dll"))
                .Concat(Directory.GetFiles(dir, "*.dll"));
            foreach (var f in files.Where(File.Exists))
            {
                Type t = null;
                try { t = Assembly.LoadFrom(f).GetType(name); } catch (BadImageFormatException) { } catch (FileLoadException) { }
                if (t != null) return t;
            }
            throw new TypeLoadException("No assembly in " + dir + " holds " + name + ".");
        }
    }

    public static class Program
    {
        [DllImport("libc")]
        static extern int execv(string path, string[] argv);

        [STAThread]
        public static int Main(string[] args)
        {
            string self = typeof(Program).Assembly.Location, runtime = Path.Combine(Path.GetDirectoryName(self), "Revit");
            if (Environment.GetEnvironmentVariable("REVIT_REEXEC") == null && File.Exists(runtime) && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Environment.SetEnvironmentVariable("REVIT_REEXEC", "1");
                execv(runtime, new[] { "Revit", self }.Concat(args).Concat(new string[] { null }).ToArray());
            }
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Revit.exe DOCUMENT COMMAND-CLASS");
                return 2;
            }
            var host = new RevitHost();
            Result result;
            string message;
            try { result = host.RunCommand(host.LoadDocument(args[0]), args[1], out message); }
            catch (Exception e) { result = Result.Failed; message = e.ToString(); }
            Console.WriteLine("Result: " + result);
            Console.WriteLine("Message: " + message);
            return result == Result.Failed ? 1 : 0;
        }
    }
}
