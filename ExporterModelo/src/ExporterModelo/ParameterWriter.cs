using Autodesk.Revit.DB;
using ModeloBIM;
using System;
using System.IO;

namespace ExporterModelo
{
    public class ParameterWriter
    {
       
        /// <summary>
        /// Replaces the user's shared-parameter file with an empty one, defines a text parameter in
        /// it, binds that parameter to one category and then saves the document. This must run
        /// where a transaction may be started and where Save is allowed.
        /// </summary>
        public static void CreateShareInfo(Autodesk.Revit.DB.Document revitDoc, MmfProgram2Revit parameters)
         {
            try
            {
                string fileName = parameters.sharedParametersFilename;
                Autodesk.Revit.DB.ParameterType prmType = Autodesk.Revit.DB.ParameterType.Text;
                
                // create a category set with one category in it
                Autodesk.Revit.DB.CategorySet categories = new Autodesk.Revit.DB.CategorySet();
                string cat_name = parameters.category;
                Autodesk.Revit.DB.Category myCategory = revitDoc.Settings.Categories.get_Item(cat_name);
                // get_Item returns null for an unknown category name.
                if (null == myCategory)
                {
                    throw new Exception("Can not find category " + cat_name);
                }
                categories.Insert(myCategory);

                // create an instance kind of parameter binding for the category set with the parameter
                int prmBind = 1;
                // The group is a raw enum value cast from a constant rather than a named member.
                Autodesk.Revit.DB.BuiltInParameterGroup prmGroup = (Autodesk.Revit.DB.BuiltInParameterGroup)unchecked((int)0xFFB3B411);
				
                // remove and recreate shared parameter file (delete and create zero length file)
                if (System.IO.File.Exists(fileName)) { System.IO.File.Delete(fileName); }
                System.IO.File.CreateText(fileName).Close();
				
                // Insert shared parameter file name into revit
                Autodesk.Revit.ApplicationServices.Application myApp = revitDoc.Application;
                // Changes the application-wide shared-parameter file setting, which stays in
                // effect after this call.
                myApp.SharedParametersFilename = fileName;

                // create a definition in the shared parameter group
                Autodesk.Revit.DB.DefinitionFile sharedParametersFile = myApp.OpenSharedParameterFile();
                if (null == sharedParametersFile)
                {
                    throw new Exception("Can not open shared parameter file");
                }
                Autodesk.Revit.DB.DefinitionGroups groups = sharedParametersFile.Groups;
                string group_name = parameters.groupName;
                Autodesk.Revit.DB.DefinitionGroup group = groups[group_name];
                if (null == group)
                {
                    group = groups.Create(group_name);
                }
                string prm_name = parameters.definitionName;
                Autodesk.Revit.DB.Definition myDefinition = group.Definitions[prm_name];
                

                if (null == myDefinition)
                {
                    myDefinition = group.Definitions.Create(new Autodesk.Revit.DB.ExternalDefinitionCreationOptions(prm_name, prmType));
                }

                Autodesk.Revit.DB.ElementBinding binding = null;
                // prmBind is fixed at 1, so the binding is always an instance binding.
                if (1 == prmBind)
                {
                    binding = myApp.Create.NewInstanceBinding(categories);
                }
                else
                {
                    binding = myApp.Create.NewTypeBinding(categories);
                }


                // bind new parameter to category set
                Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(revitDoc, "addSharedParameter");
                t.Start();
                // Insert returns false when the definition is already bound. The result is checked
                // before the document is saved, so a failed bind is not saved.
                bool done = revitDoc.ParameterBindings.Insert(myDefinition, binding, prmGroup);
                t.Commit();
                if (!done)
                {
                    throw new Exception("Failed to bind definition to category");
                }
                revitDoc.Save();

            }
            catch (Exception e)
            {
                throw e;
                
            }
        }
    }
}
