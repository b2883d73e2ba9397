/*
 * Revit external command that succeeds at once and hands back GlobalVars.M3DVERSION through the
 * ref message parameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExporterModelo {
  public class GetM3DVersion : IExternalCommand {
    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements) {

      message = GlobalVars.M3DVERSION;

      return Result.Succeeded;
    }
  }
}
