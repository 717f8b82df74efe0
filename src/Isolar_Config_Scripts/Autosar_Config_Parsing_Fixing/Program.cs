/*
 * Patches AUTOSAR ARXML files found under a relative SWC folder, and writes a report of the
 * component files processed. The recursive search collects two lists of files, component files and
 * datatype files. The datatype files are read first: every component whose datatype file has a
 * populated ELEMENTS node goes into MappedComponents. Each component file is then edited in place.
 * Timing values get a decimal part, NV block needs get flags, per-instance memories get
 * implementation type references, and mapped components get a constant mapping reference. New
 * unqualified elements are finally moved into their parent's namespace before the file is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Isolar_workspace_Preprocessing
{
    class Program
    {
        /// <summary>
        /// Returns matches in the current directory first, then recurses depth-first into each
        /// subdirectory. A missing root yields an empty list rather than an exception.
        /// </summary>
        static List<string> GetFilesRecursively(string rootDirectory, string extension)
        {
            if (!Directory.Exists(rootDirectory))
                return new List<string>();

            List<string> files = new List<string>();

            //Process files
            string[] arrFileSystemEntries = Directory.GetFiles(rootDirectory, extension ?? "");
            files.AddRange(arrFileSystemEntries);

            //Process sub-dirs
            string[] arrOfDirectories = Directory.GetDirectories(rootDirectory);
            foreach (var item in arrOfDirectories)
            {

                var fileList = GetFilesRecursively(item, extension);
                files.AddRange(fileList);
            }


            return files;

        }
        /// <summary>
        /// Both paths are relative to the working directory, so the tool must be started from a
        /// folder whose parent holds ASW/SWC.
        /// </summary>
        static void Main(string[] args)
        {
            string  folderPath=  "../ASW/SWC";

            StreamWriter sw = new StreamWriter("../IntegrationReport.txt");
            string pattern1 = "*_Code_component.arxml";
            string pattern2 = "*_Code_datatype_AVS.arxml";

            // Both lists must be built before the loops, because the component pass depends on
            // MappedComponents filled by the datatype pass.
            List<string> ASW_SWC_Components = GetFilesRecursively(folderPath, pattern1);
            List<string> ASW_SWC_Datatypes = GetFilesRecursively(folderPath, pattern2);
            List<string> MappedComponents = new List<string>();

            foreach (string dataFile in ASW_SWC_Datatypes)
            {
                Console.WriteLine(dataFile);
                // m[0] is the whole match, including "_Code", not just the captured group. For
                // ".../XYZR_Code_datatype_AVS.arxml", component_name is "XYZR_Code". A path with
                // no match makes m[0] throw.
                Regex rx = new Regex(@"([A-Z]{3}R)_Code", RegexOptions.Compiled);
                MatchCollection m = rx.Matches(dataFile);
                string component_name = m[0].Value;
                XDocument doc = XDocument.Load(dataFile);

                // XName.ToString() gives "{namespace}LOCAL", so the Contains tests below match on
                // the local name while tolerating the namespace prefix.
                IEnumerable<XElement> xlm_elements = doc.Elements().DescendantNodes().OfType<XElement>();
                foreach (XElement xlm in xlm_elements)
                {


                    Console.WriteLine(xlm.Name);
                    // Every populated ELEMENTS node adds the name again, so the list can hold
                    // duplicates; only membership is tested later.
                    if (xlm.Name.ToString().Contains("ELEMENTS"))
                    {

                        if (xlm.HasElements)
                        {
                            Console.WriteLine(component_name);
                            MappedComponents.Add(component_name);
                        }
                        else
                        {
                            Console.WriteLine("Should not be included");
                        }
                    }
                }


                // Nothing in this pass edits the tree, so saving only re-serializes the loaded
                // document.
                doc.Save(dataFile);
            }
            foreach (string file in ASW_SWC_Components)
            {
                sw.WriteLine(file);
                Console.WriteLine(file);
                Regex rx = new Regex(@"([A-Z]{3}R)_Code", RegexOptions.Compiled);
                MatchCollection m = rx.Matches(file);
                string component_name = m[0].Value;
                // Each component file is loaded, patched and saved back over itself.
                XDocument doc = XDocument.Load(file);
                IEnumerable<XElement> xlm_elements = doc.Elements().DescendantNodes().OfType<XElement>();
                // done starts true when the file already has constant mapping refs, so a rerun
                // does not insert a second set.
                bool done = doc.Descendants().Any(n => n.Name.LocalName == "CONSTANT-VALUE-MAPPING-REFS");
                foreach (XElement xlm in xlm_elements)
                {
                    // Appends ".0" to whole-number values, so "5" becomes "5.0"; values that
                    // already have a dot are left as they are.
                    if (xlm.Name.ToString().Contains("ALIVE-TIMEOUT"))
                    {
                        if (!xlm.Value.Contains("."))
                        {

                            xlm.Value = xlm.Value + ".0";
                            Console.WriteLine("Changed Alive Timeout");
                        }
                    }
                    if (xlm.Name.ToString().Contains("MINIMUM-START-INTERVAL"))
                    {

                        if (!xlm.Value.Contains("."))
                        {

                            xlm.Value = xlm.Value + ".0";
                            sw.WriteLine("Changed Minimum Start Interval");
                        }
                    }


                    if (xlm.Name.ToString().Contains("INTERNAL-BEHAVIORS"))
                    {
                        Console.WriteLine("Found NV Block needs");
                        // Descendants covers every depth, so NV-BLOCK-NEEDS and
                        // PER-INSTANCE-MEMORYS are found wherever they sit under the internal
                        // behaviors.
                        IEnumerable<XElement> nv_block = xlm.Descendants();
                        XElement resist_element = new XElement("{http://autosar.org/schema/r4.0}RESISTANT-TO-CHANGED-SW");
                        XElement restore_element = new XElement("{http://autosar.org/schema/r4.0}RESTORE-AT-START");
                        XElement store_element = new XElement("{http://autosar.org/schema/r4.0}STORE-AT-SHUTDOWN");
                        restore_element.Value = "true";
                        store_element.Value = "true";
                        resist_element.Value = "true";
                        foreach (XElement block in nv_block)
                        {
                            if (block.Name.ToString().Contains("NV-BLOCK-NEEDS"))
                            {

                                // The presence of RESTORE-AT-START marks a block as already
                                // patched, which keeps repeated runs from adding duplicates.
                                var varValue = block.Element("{http://autosar.org/schema/r4.0}RESTORE-AT-START");
                                //Checking if nv-block has already been added
                                if (varValue == null)
                                {
                                    // LINQ to XML clones content that already has a parent, so
                                    // reusing these two elements for later blocks adds copies
                                    // rather than moving them.
                                    block.Add(restore_element);
                                    block.Add(store_element);
                                }
                                else
                                {
                                    Console.WriteLine("NV- Block Needs Already Added");
                                }



                            }

                            if (block.Name.ToString().Contains("PER-INSTANCE-MEMORYS"))
                            {

                                IEnumerable<XElement> block_info = block.Elements();


                                foreach (XElement per_instance_element in block_info)
                                {
                                    Console.WriteLine(per_instance_element.Name);
                                    // The null-conditional chain yields null when any level of the
                                    // SW-DATA-DEF-PROPS path is absent, and never throws.
                                    var  implReference_element = per_instance_element.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS")?.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS-VARIANTS")?.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS-CONDITIONAL")?.Element("{http://autosar.org/schema/r4.0}IMPLEMENTATION-DATA-TYPE-REF");
                                    var dataProps_element = per_instance_element.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS")?.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS-VARIANTS")?.Element("{http://autosar.org/schema/r4.0}SW-DATA-DEF-PROPS-CONDITIONAL"); 
                                    var type_definition = per_instance_element.Element("{http://autosar.org/schema/r4.0}TYPE-DEFINITION");

                                    if (implReference_element == null)
                                    {
                                        // A reference is added only when the conditional container
                                        // exists to hold it and a TYPE-DEFINITION supplies the
                                        // type name.
                                        if (dataProps_element != null && type_definition != null )
                                        {
                                            // With component_name "XYZR_Code" and type "uint8",
                                            // the DEST text is
                                            // "/XYZR_Code_pkg/XYZR_Code_dt/uint8". The element is
                                            // created without a namespace; the loop after the main
                                            // pass moves it into its parent's namespace.
                                            XElement data_el = new XElement("IMPLEMENTATION-DATA-TYPE-REF",
                                            new XAttribute("DEST", "IMPLEMENTATION-DATA-TYPE"), "/" + component_name + "_pkg/" + component_name + "_dt/" + type_definition.Value);
                                            Console.WriteLine(type_definition.Value);
                                            dataProps_element.Add(data_el);
                                            Console.WriteLine("Data Def Prop Added");
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Implementation Added Already");
                                    }
                                }
                            }
                        }


                    }

                    if (xlm.Name.ToString().Contains("CONSTANT-VALUE-MAPPING-REFS"))
                    {
                        Console.WriteLine("Constant Added");
                    }
                    else
                    {
                        // Only components whose datatype file had populated ELEMENTS get a
                        // constant mapping reference. A fresh element is built on every pass, so
                        // each insertion is separate.
                        if (MappedComponents.Contains(component_name))
                        {
                            XElement xmlAfter = new XElement("CONSTANT-VALUE-MAPPING-REFS");
                            XElement result = new XElement("CONSTANT-VALUE-MAPPING-REF",
                                        new XAttribute("DEST", "CONSTANT-SPECIFICATION-MAPPING-SET"), "/" + component_name + "_datatype_AVS_pkg/" + component_name + "_datatype_AVS_MappingSet");
                            xmlAfter.Add(result);
                            if (xlm.Name.ToString().Contains("CONSTANT-MEMORYS"))
                            {
                                // Inserting after CONSTANT-MEMORYS sets done, so no later
                                // DATA-TYPE-MAPPING-REFS in the same file receives another copy.
                                if (done == false)
                                {
                                    xlm.AddAfterSelf(xmlAfter);
                                    Console.WriteLine(" added Constant Mapping Set");
                                    done  = true;
                                }
                            }
                            if (xlm.Name.ToString().Contains("DATA-TYPE-MAPPING-REFS"))
                            {
                                XElement parent_element = xlm.Parent;
                                
                                // Data type mapping refs that belong to a parameter component type
                                // are skipped and get no constant mapping reference.
                                if (parent_element.Name.ToString().Contains("PARAMETER-SW-COMPONENT-TYPE"))
                                {
                                    continue;
                                }
                                if (done == false)
                                {
                                    Console.WriteLine("Found");
                                    xlm.AddBeforeSelf(xmlAfter);
                                    Console.WriteLine(" added Constant Mapping Set");
                                }
                            }
                        }
                    }
                }

                // Finds every element with no namespace, which includes those created unqualified
                // above. Parents come before children in document order, so a nested new element,
                // such as a reference inside CONSTANT-VALUE-MAPPING-REFS, takes its parent's
                // already-corrected namespace.
                var namespaceRe =  doc.Root.Descendants().Where(n => n.Name.NamespaceName == "");
                foreach (var node in namespaceRe)
                {
                    node.Attributes("xmlns").Remove();
                    node.Name = node.Parent.Name.Namespace + node.Name.LocalName;
                }




                doc.Save(file);
            }
            // Closing the writer flushes the report. The ReadLine then keeps the console open
            // until Enter is pressed.
            sw.Close();
            Console.WriteLine("Changes Added");
            Console.ReadLine();
        }
        
    }
}
