/*
 * Builds throwaway AUTOSAR workspaces in temporary folders, runs the program's entry point on
 * them, and checks the rewritten component ARXML files and the integration report. MakeWorkspace
 * writes three components that each cover different cases, then runs the program once. The static
 * Workspace field keeps that result, and most tests read it through Behaviour. Run makes a Tool
 * folder inside the workspace the current directory, so the report is expected to list files as
 * ../ASW/SWC/... paths. Two tests build their own workspace, one to run the program a second time
 * and one with no ASW folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Autosar_Config_Parsing_Fixing.Tests
{
    public class ProgramTests
    {
        static readonly XNamespace ns = "http://autosar.org/schema/r4.0";
        /// <summary>
        /// Built once when the class is first used, so every test that reads it sees the same
        /// single run of the program.
        /// </summary>
        static readonly string Workspace = MakeWorkspace();

        static string Arxml(string elements) =>
            "<AUTOSAR xmlns=\"http://autosar.org/schema/r4.0\"><AR-PACKAGES><AR-PACKAGE><ELEMENTS>" + elements + "</ELEMENTS></AR-PACKAGE></AR-PACKAGES></AUTOSAR>";

        static string BehaviourXml(string content) =>
            "<APPLICATION-SW-COMPONENT-TYPE><INTERNAL-BEHAVIORS><SWC-INTERNAL-BEHAVIOR>" + content + "</SWC-INTERNAL-BEHAVIOR></INTERNAL-BEHAVIORS></APPLICATION-SW-COMPONENT-TYPE>";

        /// <summary>
        /// Wraps the condition content in the SW-DATA-DEF-PROPS chain. An empty condition string
        /// gives a PER-INSTANCE-MEMORY that has props but no IMPLEMENTATION-DATA-TYPE-REF.
        /// </summary>
        static string PerInstanceMemory(string conditional, string type) =>
            "<PER-INSTANCE-MEMORY><SW-DATA-DEF-PROPS><SW-DATA-DEF-PROPS-VARIANTS><SW-DATA-DEF-PROPS-CONDITIONAL>" + conditional +
            "</SW-DATA-DEF-PROPS-CONDITIONAL></SW-DATA-DEF-PROPS-VARIANTS></SW-DATA-DEF-PROPS><TYPE-DEFINITION>" + type + "</TYPE-DEFINITION></PER-INSTANCE-MEMORY>";

        /// <summary>
        /// Each component file goes to
        /// ASW/SWC/&lt;component&gt;/&lt;component&gt;_Code_&lt;suffix&gt;.arxml, so "ABCR" with
        /// "component" gives ABCR_Code_component.arxml.
        /// </summary>
        static void Write(string workspace, string component, string suffix, string elements)
        {
            string folder = Path.Combine(workspace, "ASW", "SWC", component);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, component + "_Code_" + suffix + ".arxml"), Arxml(elements));
        }

        static string MakeWorkspace()
        {
            string workspace = Directory.CreateTempSubdirectory().FullName;
            Write(workspace, "ABCR", "datatype_AVS", "<CONSTANT-SPECIFICATION-MAPPING-SET/>");
            // ABCR covers three per-instance memories (no ref, an existing ref, no props), an
            // empty and a filled NV-BLOCK-NEEDS, and whole-number time values.
            Write(workspace, "ABCR", "component", BehaviourXml(
                "<CONSTANT-MEMORYS/><DATA-TYPE-MAPPING-REFS/><PER-INSTANCE-MEMORYS>" +
                PerInstanceMemory("", "uint8") +
                PerInstanceMemory("<IMPLEMENTATION-DATA-TYPE-REF DEST=\"IMPLEMENTATION-DATA-TYPE\">/Other/uint16</IMPLEMENTATION-DATA-TYPE-REF>", "uint16") +
                "<PER-INSTANCE-MEMORY><TYPE-DEFINITION>uint32</TYPE-DEFINITION></PER-INSTANCE-MEMORY>" +
                "</PER-INSTANCE-MEMORYS><NV-BLOCK-NEEDS/><NV-BLOCK-NEEDS><RESTORE-AT-START>false</RESTORE-AT-START></NV-BLOCK-NEEDS>" +
                "<MINIMUM-START-INTERVAL>10</MINIMUM-START-INTERVAL><ALIVE-TIMEOUT>5</ALIVE-TIMEOUT>"));
            Write(workspace, "DEFR", "datatype_AVS", "<CONSTANT-SPECIFICATION-MAPPING-SET/>");
            // DEFR has DATA-TYPE-MAPPING-REFS twice, once in a parameter component before the
            // behaviour, to check that only the behaviour's copy decides where the mapping refs
            // go.
            Write(workspace, "DEFR", "component",
                "<PARAMETER-SW-COMPONENT-TYPE><DATA-TYPE-MAPPING-REFS/></PARAMETER-SW-COMPONENT-TYPE>" + BehaviourXml("<DATA-TYPE-MAPPING-REFS/>"));
            // GHIR's datatype file holds no mapping set, and its time values already contain a
            // point.
            Write(workspace, "GHIR", "datatype_AVS", "");
            Write(workspace, "GHIR", "component", BehaviourXml(
                "<CONSTANT-MEMORYS/><DATA-TYPE-MAPPING-REFS/><MINIMUM-START-INTERVAL>0.5</MINIMUM-START-INTERVAL><ALIVE-TIMEOUT>0.5</ALIVE-TIMEOUT>"));
            Run(workspace);
            return workspace;
        }

        static void Run(string workspace)
        {
            string tool = Directory.CreateDirectory(Path.Combine(workspace, "Tool")).FullName;
            string before = Directory.GetCurrentDirectory();
            // An empty reader makes any read from standard input end at once rather than wait.
            Console.SetIn(new StringReader(""));
            Directory.SetCurrentDirectory(tool);
            try
            {
                // Passes an empty argument array, which matches an entry point declared with a
                // string[] parameter.
                Assembly.Load("Autosar_Config_Parsing_Fixing").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // The current directory is process-wide, so it is restored even when the program
                // throws.
                Directory.SetCurrentDirectory(before);
            }
        }

        /// <summary>
        /// Single throws unless the file holds exactly one SWC-INTERNAL-BEHAVIOR.
        /// </summary>
        static XElement Behaviour(string component) =>
            XDocument.Load(Path.Combine(Workspace, "ASW", "SWC", component, component + "_Code_component.arxml")).Descendants(ns + "SWC-INTERNAL-BEHAVIOR").Single();

        [Fact]
        public void MappedComponentGetsMappingRefAfterConstantMemorys()
        {
            XElement behaviour = Behaviour("ABCR");
            XElement refs = behaviour.Elements(ns + "CONSTANT-VALUE-MAPPING-REFS").Single();
            Assert.Same(refs, behaviour.Element(ns + "CONSTANT-MEMORYS").NextNode);
            XElement mappingRef = refs.Elements(ns + "CONSTANT-VALUE-MAPPING-REF").Single();
            Assert.Equal("CONSTANT-SPECIFICATION-MAPPING-SET", (string)mappingRef.Attribute("DEST"));
            Assert.Equal("/ABCR_Code_datatype_AVS_pkg/ABCR_Code_datatype_AVS_MappingSet", mappingRef.Value);
        }

        [Fact]
        public void MappedComponentWithoutConstantMemorysGetsMappingRefBeforeBehaviourDataTypeMappingRefs()
        {
            XElement behaviour = Behaviour("DEFR");
            XElement refs = behaviour.Elements(ns + "CONSTANT-VALUE-MAPPING-REFS").Single();
            // DEFR has no CONSTANT-MEMORYS, so the refs are expected just before the behaviour's
            // DATA-TYPE-MAPPING-REFS.
            Assert.Same(refs, behaviour.Element(ns + "DATA-TYPE-MAPPING-REFS").PreviousNode);
            Assert.Equal("/DEFR_Code_datatype_AVS_pkg/DEFR_Code_datatype_AVS_MappingSet", refs.Value);
            // Checks the whole document, so refs added near the parameter component's
            // DATA-TYPE-MAPPING-REFS would also fail.
            Assert.Single(behaviour.Document.Descendants(ns + "CONSTANT-VALUE-MAPPING-REFS"));
            Assert.Empty(Behaviour("GHIR").Elements(ns + "CONSTANT-VALUE-MAPPING-REFS"));
        }

        [Fact]
        public void SecondRunAddsNoMoreMappingRefs()
        {
            // MakeWorkspace already ran the program once, so the Run below is the second run on
            // the same files.
            string workspace = MakeWorkspace();
            Run(workspace);
            foreach (string component in new[] { "ABCR", "DEFR" })
                Assert.Single(XDocument.Load(Path.Combine(workspace, "ASW", "SWC", component, component + "_Code_component.arxml")).Descendants(ns + "CONSTANT-VALUE-MAPPING-REFS"));
        }

        [Fact]
        public void TimeValuesWithoutPointGetPointZeroAndReportListsChanges()
        {
            // "10" becomes "10.0" and "5" becomes "5.0", while GHIR's "0.5" stays as it was.
            Assert.Equal("10.0", Behaviour("ABCR").Element(ns + "MINIMUM-START-INTERVAL").Value);
            Assert.Equal("5.0", Behaviour("ABCR").Element(ns + "ALIVE-TIMEOUT").Value);
            Assert.Equal("0.5", Behaviour("GHIR").Element(ns + "MINIMUM-START-INTERVAL").Value);
            Assert.Equal("0.5", Behaviour("GHIR").Element(ns + "ALIVE-TIMEOUT").Value);
            string[] report = File.ReadAllLines(Path.Combine(Workspace, "IntegrationReport.txt"));
            foreach (string component in new[] { "ABCR", "DEFR", "GHIR" })
                Assert.Contains("../ASW/SWC/" + component + "/" + component + "_Code_component.arxml", report);
            // Only ABCR's minimum start interval lacked a point, so that line is expected exactly
            // once.
            Assert.Single(report, line => line == "Changed Minimum Start Interval");
        }

        [Fact]
        public void NvBlockNeedsWithoutRestoreAtStartGetRestoreAndStore()
        {
            XElement[] needs = Behaviour("ABCR").Elements(ns + "NV-BLOCK-NEEDS").ToArray();
            // The empty NV-BLOCK-NEEDS gets both flags set to true. The one that already has
            // RESTORE-AT-START keeps its single child unchanged.
            Assert.Equal(new[] { "RESTORE-AT-START:true", "STORE-AT-SHUTDOWN:true" }, needs[0].Elements().Select(e => e.Name.LocalName + ":" + e.Value));
            Assert.Equal(new[] { "RESTORE-AT-START:false" }, needs[1].Elements().Select(e => e.Name.LocalName + ":" + e.Value));
        }

        [Fact]
        public void PerInstanceMemoryWithoutImplementationRefGetsOne()
        {
            XElement[] refs = Behaviour("ABCR").Descendants(ns + "IMPLEMENTATION-DATA-TYPE-REF").ToArray();
            // Two refs: the one added for uint8 and the existing /Other/uint16. The uint32 memory
            // has no SW-DATA-DEF-PROPS, so it gets none.
            Assert.Equal(2, refs.Length);
            Assert.Equal("IMPLEMENTATION-DATA-TYPE", (string)refs[0].Attribute("DEST"));
            Assert.Equal("/ABCR_Code_pkg/ABCR_Code_dt/uint8", refs[0].Value);
            Assert.Equal("/Other/uint16", refs[1].Value);
        }

        [Fact]
        public void AddedElementsAreSavedInAutosarNamespace()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Workspace, "ASW"), "*.arxml", SearchOption.AllDirectories))
            {
                // An added element created without the AUTOSAR namespace would be saved with an
                // xmlns="" declaration.
                Assert.DoesNotContain("xmlns=\"\"", File.ReadAllText(file));
                Assert.All(XDocument.Load(file).Descendants(), e => Assert.Equal(ns, e.Name.Namespace));
            }
        }

        [Fact]
        public void NoWorkspaceLeavesEmptyReport()
        {
            string workspace = Directory.CreateTempSubdirectory().FullName;
            Run(workspace);
            // The workspace holds only the Tool folder made by Run, so the report is expected to
            // exist but be empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(workspace, "IntegrationReport.txt")));
        }
    }
}
