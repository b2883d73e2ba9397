/*
 * Runs one export of a Revit document and reports its progress through
 * ModeloBIM.MmfModel.writeMmf, taking the output path and other settings from the data returned by
 * ModeloBIM.MmfModel.readMmf. The constructor does all the work. It reads that data and may write
 * shared parameter info. It then picks a 3D view, builds an ExportContext over every printable
 * non-template 3D view, and drives a CustomExporter with it. Get3DView supplies a view when the
 * active one is not 3D, uses IsEmptyView to skip views that show nothing, and creates an isometric
 * view as a last resort.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using ModeloBIM;
 
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Linq;
 
 
  
namespace ExporterModelo
{
    public class DirectUploadExporter
    {
        /// <summary>
        /// The constructor sets these three fields. They stay null when the document passed in is
        /// null.
        /// </summary>
        ExportOptions options = null;
        ExportContext context = null;
        CustomExporter exporter = null;

        public DirectUploadExporter(Document document)
        {
            // A null document is reported with status 2 and the constructor returns at once,
            // before any options, context or exporter exist.
            if (document == null)
            {
                ModeloBIM.MmfModel.writeMmf(2, "Failed to open revit file.");
                return;
            }
            options = new ExportOptions();
            options.ExportBim = true;
            options.ExportTextures = true;
        

            MmfProgram2Revit  mmfStruct = ModeloBIM.MmfModel.readMmf();

            // Shared parameter info is written only when the data read names a definition that is
            // not blank.
            if (!string.IsNullOrWhiteSpace(mmfStruct.definitionName))
            {
                ParameterWriter.CreateShareInfo(document, mmfStruct);
            }

            string outputFilePath = mmfStruct.outputPath;

            // The active view is used when it is a 3D view; otherwise the cast gives null and
            // Get3DView picks or creates one.
            View3D view = document.ActiveView as View3D;

            //如果当前视图无法导出， 则生成一个3d视图。
            if (view == null) 
            {
                view = Get3DView(document);
            }

            // Every printable, non-template 3D view in the document is collected, and their ids
            // are handed to the context as the views to export.
            var views = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => v.CanBePrinted && v.IsTemplate == false)
                .ToList();

            List<ElementId> exportViews = new List<ElementId>();

            foreach (var item in views) {
                exportViews.Add(item.Id);
            }

            // The chosen view's id is passed as the view to export by default, alongside the ids
            // of all printable views.
            context = new ExportContext(
                document,
                options,
                exportViews,
                view.Id,
                outputFilePath
                , false);

            exporter = new CustomExporter(
                 document,
                 context);
            
           
            exporter.IncludeGeometricObjects = true;
            // An error on one element does not end the export, so a model that partly fails still
            // produces output.
            exporter.ShouldStopOnError = false;
            // Status is reported twice, each time from the context's current Status and Message:
            // once right after the context is built and again after the export finishes.
            ModeloBIM.MmfModel.writeMmf(context.Status, context.Message);
            try
            {                                
                exporter.Export(view);
            }
            catch (Exception ex)
            {                
                // On an exception the message is reported with status 2, and the return skips the
                // final status report.
                ModeloBIM.MmfModel.writeMmf(2, ex.Message); //模型错误。
                return;
            }

            ModeloBIM.MmfModel.writeMmf(context.Status, context.Message);

        }

        /// <summary>
        /// A view counts as empty when every element collected for it has no category, has a
        /// category whose visibility cannot be controlled in that view, or has a category hidden in
        /// it. A view with no elements at all is also empty, because All returns true on an empty
        /// sequence.
        /// </summary>
        private bool IsEmptyView(Document document,View3D view)
        {
            FilteredElementCollector collector = new FilteredElementCollector(document, view.Id);

            //clear the empty
            return collector.All(element => element.Category == null ||
                    element.Category.get_AllowsVisibilityControl(view) == false
                    || element.Category.get_Visible(view) == false);

        }

        /// <summary>
        /// Tries views in falling order of preference: a name exactly {3D} or {三维}, then a name
        /// containing {3D or {三维, then any non-template view, each of which must not be empty. Only
        /// when none of them qualifies is a new isometric view created.
        /// </summary>
        private View3D Get3DView(Document document)
        {
            FilteredElementCollector collector = new FilteredElementCollector(document);
            var views = collector.OfClass(typeof(View3D));
            foreach (View3D view in views)
            {
                //如果当前视图是可导出视图
                if (view.Name == "{三维}" || view.Name == "{3D}")
                {
                    if (IsEmptyView(document, view) == false)
                        return view;
                }
            }

            //添加默认的{3D}名称的视图判断
            foreach (View3D view in views)
            {
                if (view.Name.Contains("{3D") || view.Name.Contains("{三维"))
                {
                    if (IsEmptyView(document, view) == false)
                        return view;
                }
            }

            //when no valid views
            //return first valid view
            foreach (View3D view in views)
            {
                if (view.IsTemplate == false &&
                    IsEmptyView(document, view) == false)
                {
                    return view;
                }
            }

            View3D item3D = null;

            if (item3D == null)
            {
                // Creating a view changes the document, so it must happen inside a started
                // transaction. The first view family type of the three-dimensional family supplies
                // the type id.
                Transaction t = new Transaction(document, "CreateView");
                t.Start();
                var viewFamilyTypeId = new FilteredElementCollector(document)
                                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => ViewFamily.ThreeDimensional == x.ViewFamily).Id;

                item3D = View3D.CreateIsometric(document, viewFamilyTypeId);
                t.Commit();
            }

            return item3D;
        }
    }

}
