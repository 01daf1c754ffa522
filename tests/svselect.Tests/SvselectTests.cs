/*
 * Checks, using svselect's build output, that the window named by App.xaml's StartupUri is
 * compiled into the resources of svselect.exe.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class SvselectTests
    {
        // WPF loads App.xaml's StartupUri from the application's resources: the start window must be there under that name.
        [Fact]
        public void TheStartWindowIsWhereStartupUriLooksForIt()
        {
            var strBase = AppDomain.CurrentDomain.BaseDirectory;
            var strStartupUri = (string)XDocument.Load(Path.Combine(strBase, "App.xaml")).Root.Attribute("StartupUri");
            // WPF stores a compiled window under a lowercase name with the .baml extension, so the
            // StartupUri path is lowercased and its extension swapped: MainWindow.xaml becomes
            // mainwindow.baml.
            var strBaml = Path.ChangeExtension(strStartupUri.ToLowerInvariant(), ".baml");

            var assembly = Assembly.LoadFrom(Path.Combine(strBase, "svselect.exe"));
            // The WPF build puts compiled XAML into a resource named <assembly>.g.resources, here
            // svselect.g.resources.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("svselect.g.resources")))
            {
                Assert.Contains(strBaml, reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
            }
        }
    }
}
