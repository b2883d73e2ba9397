/*
 * Revit external command that succeeds at once and hands back GlobalVars.VERSION through the ref
 * message parameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExporterModelo {
  public class GetVersion : IExternalCommand {
    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements) {

      message = GlobalVars.VERSION;

      return Result.Succeeded;
    }
  }
}
