/*
 * Registers the plugin with Revit and forwards its commands to ExporterModelo.dll, which sits
 * beside this assembly and is loaded by reflection on each use. On startup Main first swaps in a
 * pending library update. It then either wires DirectUploadManager's handlers for unattended
 * uploads, when a process named mx.rvt is running, or adds the DAM and About buttons. In
 * unattended mode, initialization reads a request through MmfModel and opens the named file, and
 * the opening event builds the library's DirectUploadExporter, while the failure and dialog
 * handlers keep Revit from waiting on the user. GetConfig reads endpoint and language from
 * config.txt.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using ModeloBIM;

namespace ExporterModeloRibbon
{
    //Class related to Revit directly uploading
    public class DirectUploadManager
    {
        /// <summary>
        /// Kept so the handlers can be attached to Revit events in CatchRemoteProgress.
        /// </summary>
        UIControlledApplication application;

        public DirectUploadManager(UIControlledApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Returns true and attaches the unattended-upload handlers only when a process named
        /// mx.rvt is running; otherwise it attaches nothing and returns false, and startup goes on
        /// to build the ribbon buttons.
        /// </summary>
        public bool CatchRemoteProgress()
        {
            bool catchRemote = false;
            if (Process.GetProcessesByName("mx.rvt").Length != 0)
            {
                //mx.rvt is started
                application.ControlledApplication.ApplicationInitialized +=
                   new EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs>
                   (OnApplicationInitialized);

                application.DialogBoxShowing += new EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs>(OnDialogBoxShowing);
                application.ControlledApplication.DocumentOpened +=
                    new EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs>(OnDocumentOpened);
                application.ControlledApplication.FailuresProcessing +=
                    new EventHandler<FailuresProcessingEventArgs>(CheckWarnings);
                catchRemote = true;
            }
            return catchRemote;
        }

        /// <summary>
        /// Answers only the task dialog with id TaskDialog_CSVMsg_FileMissing, giving result code
        /// 1002 so it does not wait for a click; every other dialog is left alone.
        /// </summary>
        void OnDialogBoxShowing(object sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
        {
            var dtBox = e as Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs;
           
            if (dtBox != null && e.DialogId.Equals(@"TaskDialog_CSVMsg_FileMissing"))
            {
                e.OverrideResult(1002);
            }
        }

        /// <summary>
        /// Counts consecutive failure passes that had messages; it is reset whenever a pass has
        /// none or a rollback is chosen.
        /// </summary>
        int failureCount = 0;
        /// <summary>
        /// Deletes all warnings, then tries to remove the elements behind each remaining failure.
        /// Example: with failures on ten consecutive passes, each pass commits and the counter
        /// reaches 10; on the eleventh an error is written through MmfModel, the counter resets and
        /// the transaction rolls back.
        /// </summary>
        void CheckWarnings(object sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor failuresAccessor = e.GetFailuresAccessor();
            failuresAccessor.DeleteAllWarnings();
            IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
            foreach (var each in failureMessages)
            {
                try
                {
                    // Its result is not used; if this call or the delete throws, the catch copies
                    // the failing ids into a List and retries the delete, ignoring a second
                    // failure.
                    failuresAccessor.GetAttemptedResolutionTypes(each);
                    failuresAccessor.DeleteElements(each.GetFailingElementIds() as IList<ElementId>);
                }
                catch (Exception)
                {
                    var ids = each.GetFailingElementIds();
                    List<ElementId> removedElementIds = new List<ElementId>();
                    foreach (var id in ids)
                    {
                        removedElementIds.Add(id);
                    }
                    try
                    {
                        failuresAccessor.DeleteElements(removedElementIds);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The messages were gathered before the deletions, so a pass that removed elements
            // still counts toward the limit.
            if (failureMessages.Count > 0)
            {
                if (failureCount < 10)
                {
                    ++failureCount;
                    e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
                }
                else
                {
                    MmfModel.writeMmf(-1, "Can not handle Revit warnings.");
                    failureCount = 0;
                    e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
                }
            }
            else
            {
                failureCount = 0;
                e.SetProcessingResult(FailureProcessingResult.Continue);
            }
        }

        /// <summary>
        /// Loads the library and constructs DirectUploadExporter with the opened document; only the
        /// constructor runs here and the instance is not kept. Errors from loading or constructing
        /// are shown in a message box.
        /// </summary>
        void OnDocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));
            System.Type type = assembly.GetType("ExporterModelo.DirectUploadExporter");

            try
            {
                System.Activator.CreateInstance(type, new object[] { e.Document });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A null result from readMmf means there is no request, and nothing is opened. A missing
        /// input file is reported back with code -1 and a message. Otherwise the file is opened and
        /// activated, which raises DocumentOpened and so reaches OnDocumentOpened.
        /// </summary>
        void OnApplicationInitialized(object sender, Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs e)
        {
            MmfProgram2Revit mmfRead = MmfModel.readMmf();
            if (mmfRead == null)
            {
                return;
            }

            if (!File.Exists(mmfRead.inputPath))
            {
                MmfModel.writeMmf(-1, mmfRead.inputPath + " does not exist!");
                return;
            }

            UIApplication uiApp = new UIApplication(sender as Autodesk.Revit.ApplicationServices.Application);
            if (uiApp != null)
            {
                uiApp.OpenAndActivateDocument(mmfRead.inputPath);
            }
        }

    }

    public class GetConfig
    {
        /// <summary>
        /// Reads config.txt beside this assembly: line one is the language, line two the endpoint.
        /// Both are trimmed of spaces and carriage returns so Windows line endings don't end up in
        /// the values; the file needs at least two lines or the indexing throws.
        /// </summary>
        public static Dictionary<string, string> Get()
        {
            string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "config.txt");
            String[] lines = File.ReadAllText(configPath).Split('\n');
            lines[0] = lines[0].Trim(new Char[] { '\r', ' ', '\n' });
            lines[1] = lines[1].Trim(new Char[] { '\r', ' ', '\n' });
            var endpoint = lines[1];
            return new Dictionary<string, string>
            {
                { "endpoint", endpoint }, 
                { "language", lines[0] },
            };
        }
    }


    /// <summary>
    /// Entry point Revit calls at startup and shutdown; it builds the ribbon or switches to
    /// unattended mode.
    /// </summary>
    public class Main : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            string tabName = "Modelo";
            // The tab and panel are created before the unattended check, so they exist even when
            // no buttons are added to them.
            application.CreateRibbonTab(tabName);
            RibbonPanel ribbonPanel = application.CreateRibbonPanel("Modelo", "Modelo");


            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            // The library swap runs before anything in this session loads ExporterModelo.dll; a
            // failed swap makes startup return Failed to Revit.
            if (CheckVersion(moduleDirectory) != Result.Succeeded)
                return Result.Failed;

            DirectUploadManager directUploadManager = new DirectUploadManager(application);
            // In unattended mode no buttons are added; the event handlers do the work instead.
            if (directUploadManager.CatchRemoteProgress())
            {
                return Result.Succeeded;
            }

            // The button runs CommandDAM from this same assembly, named by its full type name.
            PushButtonData buttonData = new PushButtonData(
                    "cmdExportModeloDAM",
                    "DAM",
                    codeBase,
                    "ExporterModeloRibbon.CommandDAM"
                );
            PushButton uploadButton = ribbonPanel.AddItem(buttonData) as PushButton;
            uploadButton.ToolTip = "Upload to Modelo DAM.";

            BitmapImage damImage = new BitmapImage(
                new Uri(Path.Combine(moduleDirectory, "revit_plugin_DAM.png")));
            uploadButton.LargeImage = damImage;
            ContextualHelp contextHelp = new ContextualHelp(
                ContextualHelpType.Url,
                "https://help.vendor.example/hc/en-us/articles/221245688-How-to-Upload-a-Revit-RVT-file"
            );
            uploadButton.SetContextualHelp(contextHelp);

            ribbonPanel.AddSeparator();
            buttonData = new PushButtonData(
                    "cmdExportModeloAbout",
                    "About",
                    codeBase,
                    "ExporterModeloRibbon.CommandAbout"
                );
            uploadButton = ribbonPanel.AddItem(buttonData) as PushButton;
            uploadButton.ToolTip = "About";

            BitmapImage logoImage = new BitmapImage(
                new Uri(Path.Combine(moduleDirectory, "modelo_32x32.png")));
            uploadButton.LargeImage = logoImage;

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// If ExporterModelo.2018.dll exists, it replaces ExporterModelo.dll and all numbered
        /// copies are deleted. File.Delete does nothing for a missing file, so absent copies,
        /// including the 2018 file just moved away, cause no error. With no 2018 file, nothing
        /// changes. Any IO error shows reinstall instructions and returns Failed.
        /// </summary>
        private Result CheckVersion(string directory)
        {
            string plugin2014 = Path.Combine(directory, "ExporterModelo.2014.dll");
            string plugin2015 = Path.Combine(directory, "ExporterModelo.2015.dll");
            string plugin2016 = Path.Combine(directory, "ExporterModelo.2016.dll");
            string plugin2017 = Path.Combine(directory, "ExporterModelo.2017.dll");
            string plugin2018 = Path.Combine(directory, "ExporterModelo.2018.dll");

            string pluginToBeUpdated = plugin2018;
            string pluginCurrent = Path.Combine(directory, "ExporterModelo.dll");

            if (File.Exists(pluginToBeUpdated))
            {
                try
                {
                    // Deleted first because File.Move will not overwrite an existing target.
                    File.Delete(pluginCurrent);
                    File.Move(pluginToBeUpdated, pluginCurrent);
                    File.Delete(plugin2014);
                    File.Delete(plugin2015);
                    File.Delete(plugin2016);
                    File.Delete(plugin2017);
                    File.Delete(plugin2018);
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("There are some errors when updating Modelo plugin. " +
                        "Please download the latest plugin from Modelo website, uninstall the "+
                        "current version and install the new one. "+
                        "Error: " + e.Message);
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Manual mode leaves transaction handling to the library command that this one forwards to.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]  					
    public class CommandDAM : IExternalCommand
    {
        /// <summary>
        /// Loads ExporterModeloMain from the library, adds endpoint and language from config.txt to
        /// JournalData, and forwards the same arguments, returning the library's result unchanged.
        /// </summary>
        public Result Execute(ExternalCommandData revit,
            ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));
            System.Type type = assembly.GetType("ExporterModelo.ExporterModeloMain");

            var command = Activator.CreateInstance(type) as IExternalCommand;
            // pass endpoint and language to the dll
            revit.JournalData.Add("endpoint", GetConfig.Get()["endpoint"]);
            revit.JournalData.Add("language", GetConfig.Get()["language"]);
            return command.Execute(revit, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class CommandBIM : IExternalCommand
    {
        /// <summary>
        /// Same as CommandDAM, but it also sets the journal key BIM to true before forwarding.
        /// </summary>
        public Result Execute(ExternalCommandData revit,
            ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));
            System.Type type = assembly.GetType("ExporterModelo.ExporterModeloMain");

            var command = System.Activator.CreateInstance(type) as IExternalCommand;
            revit.JournalData.Add("BIM", "true");
            revit.JournalData.Add("endpoint", GetConfig.Get()["endpoint"]);
            revit.JournalData.Add("language", GetConfig.Get()["language"]);
            return command.Execute(revit, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class CommandAbout : IExternalCommand
    {
        /// <summary>
        /// Shows AboutDialog modally with the plugin directory and returns Succeeded however the
        /// dialog is closed.
        /// </summary>
        public Result Execute(ExternalCommandData revit,
            ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            AboutDialog aboutDialog = new AboutDialog(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), revit, elements, GetConfig.Get());
            aboutDialog.ShowDialog();
            return Result.Succeeded;
        }
    }
     
    

    // The class that can call the real library's functions
    public class GetCommandDLLStats
    {
        /// <summary>
        /// Derives a number from the library's module version id. Example: a hash of -123456789
        /// becomes 123456789, and modulo 1000000 keeps 456789, so the result lies from 0 to 999999.
        /// </summary>
        public int GetBuildNumber()
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            var pluginPath = Path.Combine(moduleDirectory, "ExporterModelo.dll");
            var pluginAssembly = Assembly.LoadFrom(pluginPath);
            var id = pluginAssembly.ManifestModule.ModuleVersionId;
            return Math.Abs(id.GetHashCode()) % 1000000;
        }

        /// <summary>
        /// Runs the library's GetVersion command and returns whatever it writes into message; this
        /// is the empty string if the command leaves message unchanged.
        /// </summary>
        public string GetVersion(ExternalCommandData revit,
            Autodesk.Revit.DB.ElementSet elements)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));
            System.Type type = assembly.GetType("ExporterModelo.GetVersion");

            var command = Activator.CreateInstance(type) as IExternalCommand;
            string message = "";
            command.Execute(revit, ref message, elements);
            return message;
        }

        /// <summary>
        /// Same pattern as GetVersion, using the library's GetM3DVersion command.
        /// </summary>
        public string GetM3DVersion(ExternalCommandData revit,
            Autodesk.Revit.DB.ElementSet elements)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));
            System.Type type = assembly.GetType("ExporterModelo.GetM3DVersion");

            var command = Activator.CreateInstance(type) as IExternalCommand;
            string message = "";
            command.Execute(revit, ref message, elements);
            return message;
        }

        /// <summary>
        /// A language of zh in config.txt picks GetCN_PluginUrl, and any other value picks
        /// GetUS_PluginUrl; the chosen command writes the URL into message.
        /// </summary>
        public string GetPluginUrl(ExternalCommandData revit,
            Autodesk.Revit.DB.ElementSet elements)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleDirectory, "ExporterModelo.dll"));

            string type_name;
            if (GetConfig.Get()["language"] == "zh")
            {
                type_name = "ExporterModelo.GetCN_PluginUrl";
            } else
            {
                type_name = "ExporterModelo.GetUS_PluginUrl";
            }
            System.Type type = assembly.GetType(type_name);

            var command = Activator.CreateInstance(type) as IExternalCommand;
            string message = "";
            command.Execute(revit, ref message, elements);
            return message;
        }

        /// <summary>
        /// Same header read as AboutDialog.GetLinkerTime, applied to ExporterModelo.dll beside this
        /// assembly rather than to a passed assembly, so the date shown is the library's link date.
        /// </summary>
        public string GetLinkerTime(System.TimeZoneInfo target = null)
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            string moduleDirectory = Path.GetDirectoryName(codeBase);
            var pluginPath = Path.Combine(moduleDirectory, "ExporterModelo.dll");

            var buffer = new byte[2048];

            using (var stream = new FileStream(pluginPath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            var offset = BitConverter.ToInt32(buffer, 60);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + 8);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);

            var tz = target ?? TimeZoneInfo.Utc;
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);

            return localTime.ToShortDateString() + "(UTC)";
        }
    }

}
