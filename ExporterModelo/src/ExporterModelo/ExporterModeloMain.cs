/*
 * Gathers export inputs and hands them to a settings dialog. It rejects unsaved documents and
 * collects printable, non-template 3D views. It uses the active view as the default when that view
 * is 3D, and chooses debug mode and the service endpoint before showing the dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ExporterModelo
{
    /// <summary>
    /// ReadOnly mode means the document cannot be changed while this command runs.
    /// </summary>
    [TransactionAttribute(TransactionMode.ReadOnly)]
    public class ExporterModeloMain : IExternalCommand
    {       
        public Result Execute(ExternalCommandData commandData, ref string messages, ElementSet elements)
        {          
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // An unsaved document stops the command with a message, yet the command still reports
            // Succeeded.
            if (doc.IsModified)
            {
                MessageBox.Show("Document has been modified. Please Save it first.");
                return Result.Succeeded;
            }

            List<View3D> arrayView = new List<View3D>();
            var viewCollector = from view in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                                where view.CanBePrinted && !view.IsTemplate
                                select view;
            // The views are passed on ordered by name.
            arrayView = viewCollector.ToList().OrderBy(x => x.Name).ToList();

            if (arrayView.Count == 0)
            {
                MessageBox.Show("No valid 3D views in current document.");
                return Result.Failed;
            }

            string defaultView = string.Empty;

            // When the active view is not 3D, the default view name stays empty.
            if (commandData.View.ViewType == ViewType.ThreeD)
            {
                defaultView = commandData.View.Name;
            }

            string folderAddin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string debugFilePath = Path.Combine(folderAddin, "debug.dat");

            bool useDebug = false;
            string defaultEndpoint = GlobalVars.US_ENDPOINT;

            // Only the presence of debug.dat next to the add-in assembly matters; its contents are
            // never read.
            if (File.Exists(debugFilePath))
            {
                useDebug = true;
            }

            string endpoint;
            // A journal value named endpoint, if present, replaces the default endpoint.
            if (!commandData.JournalData.TryGetValue("endpoint", out endpoint))
            {
                endpoint = defaultEndpoint;
            }

            ExportSettingDialog settingDialog = new ExportSettingDialog(doc, arrayView, defaultView, useDebug, endpoint);
            // Only Cancel reports Cancelled; any other dialog result counts as success, and
            // nothing more happens here.
            if (DialogResult.Cancel == settingDialog.ShowDialog())
            {
                return Result.Cancelled;
            }

            return Result.Succeeded;
        }

    }
}
