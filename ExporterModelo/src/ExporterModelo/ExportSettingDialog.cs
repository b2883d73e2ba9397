using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace ExporterModelo
{
    /// <summary>
    /// Lets the user pick the 3D views, the export options, the upload token and the model name,
    /// then exports the checked views into a folder under the temp folder and uploads the result.
    /// A failure shows its message and leaves the dialog open; a finished upload closes it with OK.
    /// </summary>
    public partial class ExportSettingDialog : Form
    {
        Document document;
        List<View3D> views;
        string defaultViewName;
        bool useDebug;
        string endpoint;

        public ExportSettingDialog(Document doc, List<View3D> arrayView, string defaultView, bool useDebug, string endpoint)
        {
            document = doc;
            views = arrayView;
            defaultViewName = defaultView;
            this.useDebug = useDebug;
            this.endpoint = endpoint;

            InitializeComponent();

            foreach (View3D view in views)
            {
                checkedListBoxViews.Items.Add(view.Name, view.Name == defaultViewName);
            }

            ExportOptions defaults = new ExportOptions();
            checkBoxTextures.Checked = defaults.ExportTextures;
            checkBoxLines.Checked = defaults.ExportLines;
            checkBoxBim.Checked = defaults.ExportBim;
            checkBoxRenderAppearance.Checked = defaults.UseRenderAppearance;
            checkBoxMX3.Checked = defaults.ExportMX3;
            numericUpDownLOD.Value = defaults.ExportLOD;

            textBoxModelName.Text = doc.Title;
        }

        /// <summary>
        /// Under Mono a closed message box stays owned by this dialog and its finalizer lays the
        /// dialog out again after its fonts are gone; letting go of the owned forms here avoids that.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (Form owned in OwnedForms)
            {
                owned.Owner = null;
            }
            base.OnFormClosed(e);
        }

        private void buttonUpload_Click(object sender, EventArgs e)
        {
            ExportOptions options = new ExportOptions();
            options.ExportTextures = checkBoxTextures.Checked;
            options.ExportLines = checkBoxLines.Checked;
            options.ExportBim = checkBoxBim.Checked || checkBoxMX3.Checked; // MX3 always carries bim.json and view.xml
            options.UseRenderAppearance = checkBoxRenderAppearance.Checked;
            options.ExportMX3 = checkBoxMX3.Checked;
            options.ExportLOD = (int)numericUpDownLOD.Value;

            List<View3D> checkedViews = checkedListBoxViews.CheckedIndices.Cast<int>().Select(i => views[i]).ToList();
            List<ElementId> viewIds = checkedViews.Select(v => v.Id).ToList();

            // The M3D exporter packs its archive at the catalog path; the MX3 exporter writes its
            // files into the catalog folder.
            string folder = Path.Combine(Path.GetTempPath(), "ExporterModelo", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string catalog = options.ExportMX3 ? folder : Path.Combine(folder, "model.m3d");

            ExportContext context;
            try
            {
                View3D defaultView = checkedViews.FirstOrDefault(v => v.Name == defaultViewName) ?? checkedViews.First();
                context = new ExportContext(document, options, viewIds, defaultView.Id, catalog);
                CustomExporter exporter = new CustomExporter(document, context);
                exporter.IncludeGeometricObjects = true;
                exporter.ShouldStopOnError = false;
                exporter.Export(viewIds);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            if (context.Status != 0)
            {
                MessageBox.Show(context.Message);
                return;
            }

            try
            {
                ModeloApiClient client = new ModeloApiClient(endpoint, useDebug);
                client.ReportProgress += (s, progress) =>
                {
                    progressBarUpload.Value = Math.Min(progress.Percentage, progressBarUpload.Maximum);
                    labelProgress.Text = progress.Message + " (" + progress.Percentage + "%)";
                    progressBarUpload.Refresh();
                    labelProgress.Refresh();
                };
                if (options.ExportMX3)
                {
                    client.Upload(textBoxToken.Text, textBoxModelName.Text, context.Exporter().getOutputFiles());
                }
                else
                {
                    client.Upload(textBoxToken.Text, textBoxModelName.Text, catalog);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }

            MessageBox.Show("The model has been uploaded to Modelo.");
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
