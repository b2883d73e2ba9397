/*
 * Two Revit external commands that each succeed at once and hand back one GlobalVars endpoint
 * string through the ref message parameter: US_ENDPOINT from one, CN_ENDPOINT from the other.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExporterModelo {
  public class GetUS_PluginUrl : IExternalCommand {
    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements) {
      message = GlobalVars.US_ENDPOINT;
      return Result.Succeeded;
    }
  }

  public class GetCN_PluginUrl : IExternalCommand {
    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements) {
      message = GlobalVars.CN_ENDPOINT;
      return Result.Succeeded;
    }
  }
}
