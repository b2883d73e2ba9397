using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.Host;
using Xunit;

namespace ExporterModelo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void NoView()
        {
            string dir = Support.TempDir();
            string doc = Support.WriteDocument(dir, "empty", new { title = "empty" });
            var host = new RevitHost();
            using (var dialogs = new Dialogs(f => { }))
            {
                Result r = host.RunCommand(host.LoadDocument(doc), "ExporterModeloRibbon.CommandDAM", out string message);
                Assert.Equal(Result.Failed, r);
                Assert.Contains("No valid 3D views in current document.", dialogs.Messages);
            }
        }

        [Fact]
        public void About()
        {
            var host = new RevitHost();
            using (var dialogs = new Dialogs(f => { System.Console.WriteLine(f.Controls.Find("label3", true)[0].Text); f.Close(); }))
            {
                Result r = host.RunCommand(host.LoadDocument(Path.Combine(Support.BuildDir, "../samples/house.json")), "ExporterModeloRibbon.CommandAbout", out string message);
                Assert.Equal(Result.Succeeded, r);
            }
        }
    }
}
