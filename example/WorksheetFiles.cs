/*
 * Saves and opens worksheets as XML. SaveFileType writes a root "worksheet" element that carries
 * the context's settings as attributes, then one "meta" element per language. After that it writes
 * one element per region: the region fills it through ToXml, and evaluable regions also through
 * WriteMath. OpenFileType reverses this. It checks the root name, copies the attributes back into
 * the context, rebuilds the meta data, and creates each region by element name. Each region then
 * reads its own element, and for evaluable regions a term array is rebuilt from the "input",
 * "result" and "contract" elements through ReadTerms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using TalviMex.Control;
using TalviMex.Manager;

namespace TalviMex.Example
{
    /// <summary>
    /// The host's worksheet-file plug-in for ".tmx": a "worksheet" element with the worksheet's
    /// settings, holding one element per region, named by the region's tag. Each region writes and reads its own attributes
    /// (ToXml/FromXml); the terms of an evaluable region are written by its WriteMath and read
    /// back here from the "input", "result" and "contract" elements.
    /// </summary>
    public class WorksheetFiles : IPluginOpenFileTypes, IPluginSaveFileTypes
    {
        public static readonly AssemblyInfo Info = new AssemblyInfo("Example Worksheet Files", new Version(1, 0), new Guid("5d0a63e1-7c1b-4f0e-9a51-2b6f3c8e1d47"));

        public FileType[] FileTypesHandled
        {
            // One file type, ".tmx", which this plug-in can open, save and update.
            get { return new[] { new FileType("Worksheet", new[] { ".tmx" }, FileBehavior.Open | FileBehavior.Save | FileBehavior.Update) }; }
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public bool SaveFileType(Stream stream, RegionsEnumerator regions, FileContext context)
        {
            // One parsing context is shared by every region written in this save.
            var parsing = new FileParsingContext(context.SessionProfile);
            // UTF8Encoding(false) writes no byte order mark.
            var writer = new XmlTextWriter(stream, new UTF8Encoding(false)) { Formatting = Formatting.Indented };
            writer.WriteStartDocument();
            writer.WriteStartElement("worksheet");
            writer.WriteAttributeString("id", context.Id.ToString());
            writer.WriteAttributeString("revision", context.Revision.ToString());
            writer.WriteAttributeString("status", context.worksheetStatus.ToString());
            writer.WriteAttributeString("autoEvaluation", context.AutoEvaluation ? "true" : "false");
            writer.WriteAttributeString("units", context.OutputUnitsSystem);
            writer.WriteAttributeString("pageMode", context.PageModel.Mode.ToString());
            writer.WriteAttributeString("shortcut", context.Shortcut);
            writer.WriteAttributeString("home", context.homeFile);
            writer.WriteAttributeString("back", context.backFile);
            // The document properties, one "meta" element per language.
            foreach (WorksheetInfo info in context.MetaData.Values)
            {
                writer.WriteStartElement("meta");
                writer.WriteAttributeString("lang", info.LanguageAbbr);
                writer.WriteAttributeString("title", info.Title);
                writer.WriteAttributeString("author", info.Author);
                writer.WriteAttributeString("translator", info.Translator);
                writer.WriteAttributeString("description", info.Description);
                writer.WriteAttributeString("company", info.Company);
                writer.WriteAttributeString("keywords", info.Keywords);
                writer.WriteEndElement();
            }
            while (regions.MoveNext())
            {
                RegionBase region = regions.Current;
                // On open, this element name is looked up again with
                // Worksheet.TryGetRegionByTagName.
                writer.WriteStartElement(Worksheet.AssemblyFileName(region));
                region.ToXml(writer, parsing);
                if (region is RegionEvaluable)
                    ((RegionEvaluable)region).WriteMath(writer, regions);
                writer.WriteEndElement();
            }
            // The stream is flushed but not closed; the caller owns it. Writer exceptions
            // propagate, otherwise the result is true.
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            return true;
        }

        public bool OpenFileType(Stream stream, List<RegionBase> regions, FileContext context)
        {
            var document = new XmlDocument();
            document.Load(stream);
            // A wrong root returns false before the context or the region list is touched;
            // malformed XML throws from Load.
            if (document.DocumentElement == null || document.DocumentElement.Name != "worksheet")
                return false;

            XmlElement root = document.DocumentElement;
            Guid id;
            int revision;
            PageModelViewMode mode;
            // Id, revision, page mode and units change only when the attribute parses or is
            // present. When status fails to parse, TryParse leaves the enum's default value.
            // AutoEvaluation is false unless the attribute is exactly "true", and shortcut, home
            // and back become empty strings when missing.
            if (Guid.TryParse(root.GetAttribute("id"), out id))
                context.Id = id;
            if (int.TryParse(root.GetAttribute("revision"), out revision))
                context.Revision = revision;
            Enum.TryParse(root.GetAttribute("status"), out context.worksheetStatus);
            context.AutoEvaluation = root.GetAttribute("autoEvaluation") == "true";
            if (root.HasAttribute("units"))
                context.OutputUnitsSystem = root.GetAttribute("units");
            if (Enum.TryParse(root.GetAttribute("pageMode"), out mode))
                context.PageModel.Mode = mode;
            context.Shortcut = root.GetAttribute("shortcut");
            context.homeFile = root.GetAttribute("home");
            context.backFile = root.GetAttribute("back");

            var parsing = new FileParsingContext(context.SessionProfile);
            // Comments, whitespace and other non-element nodes are skipped.
            foreach (XmlNode node in root.ChildNodes)
            {
                var element = node as XmlElement;
                if (element == null)
                    continue;
                if (element.Name == "meta")
                {
                    // Meta data is keyed by language, so a repeated "lang" replaces the earlier
                    // entry.
                    context.MetaData[element.GetAttribute("lang")] = new WorksheetInfo(element.GetAttribute("lang"))
                    {
                        Title = element.GetAttribute("title"), Author = element.GetAttribute("author"),
                        Translator = element.GetAttribute("translator"), Description = element.GetAttribute("description"),
                        Company = element.GetAttribute("company"), Keywords = element.GetAttribute("keywords")
                    };
                    continue;
                }

                RegionBase region;
                // An unknown tag still yields a region, so regions keep their order and count.
                if (!Worksheet.TryGetRegionByTagName(context.SessionProfile, element.Name, out region))
                    region = new MissingRegion(context.SessionProfile) { Message = "No plug-in for \"" + element.Name + "\" regions is installed." };

                // Each region reads from a reader of its own element only, so it cannot run into
                // the next one.
                var reader = new XmlTextReader(new StringReader(element.OuterXml));
                // MoveToContent puts the reader on the element's start tag before the region reads
                // it.
                reader.MoveToContent();
                region.FromXml(reader, parsing);

                var evaluable = region as RegionEvaluable;
                if (evaluable != null && element["input"] != null)
                {
                    // Terms are ordered input, result, then optionally contract followed by "@",
                    // and finally "=". For example, input x and result 5 give [x, 5, =]; with
                    // contract c they give [x, 5, c, @, =]. Input without a result keeps only the
                    // input terms.
                    var terms = new List<Term>(ReadTerms(element["input"]));
                    XmlElement result = element["result"];
                    if (result != null)
                    {
                        terms.AddRange(ReadTerms(result));
                        if (element["contract"] != null)
                        {
                            terms.AddRange(ReadTerms(element["contract"]));
                            terms.Add(new Term("@", TermType.Operator, 2));
                        }
                        terms.Add(new Term("=", TermType.Operator, 2));
                        OptimizationType optimization;
                        // The "action" attribute is matched ignoring case; an unknown value leaves
                        // Optimization unchanged.
                        if (Enum.TryParse(result.GetAttribute("action"), true, out optimization))
                            evaluable.Optimization = optimization;
                    }
                    evaluable.Terms = terms.ToArray();
                }
                regions.Add(region);
            }
            return true;
        }

        // The reverse of RegionEvaluable.WriteMathExpressionToXML.
        static IEnumerable<Term> ReadTerms(XmlElement parent)
        {
            // "e" elements are found at any depth, in document order.
            foreach (XmlElement e in parent.GetElementsByTagName("e"))
            {
                string text = e.InnerText;
                // String terms are wrapped in double quotes and unit terms get a leading
                // apostrophe, e.g. unit "m" becomes "'m".
                if (e.GetAttribute("style") == "string")
                    text = "\"" + text + "\"";
                else if (e.GetAttribute("style") == "unit")
                    text = "'" + text;

                // A missing "args" attribute means 0; a non-numeric one throws FormatException.
                int args = string.IsNullOrEmpty(e.GetAttribute("args")) ? 0 : int.Parse(e.GetAttribute("args"));
                switch (e.GetAttribute("type"))
                {
                    case "operator":
                        yield return new Term(text, TermType.Operator, args);
                        break;
                    case "function":
                        yield return new Term(text, TermType.Function, args);
                        break;
                    case "bracket":
                        // A bracket holds the one operand before it.
                        yield return new Term(text, TermType.Bracket, 1);
                        break;
                    default:
                        // Any other or missing type becomes an operand with no arguments.
                        yield return new Term(text, TermType.Operand, 0);
                        break;
                }
            }
        }
    }
}
