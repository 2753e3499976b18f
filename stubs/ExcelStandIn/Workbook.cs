// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file holds the workbook with its sheets, defined names and custom XML parts.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace ExcelStandIn
{
    public sealed class Workbook
    {
        private readonly Application application;
        private string fullName;

        internal Workbook(Application application, string fullName)
        {
            this.application = application;
            this.fullName = fullName;
            Worksheets = new Sheets(this);
            Names = new Names(this);
            CustomXMLParts = new CustomXMLParts(this);
        }

        internal List<Worksheet> SheetList { get; } = new List<Worksheet>();

        internal Worksheet Active { get; set; }

        /// <summary>The file name, e.g. "Rechnung.xlsx"; "Mappe1" for a new workbook.</summary>
        public string Name
        {
            get { return System.IO.Path.GetFileName(fullName); }
        }

        /// <summary>The folder of the file; empty for a workbook that has no file yet.</summary>
        public string Path
        {
            get { return System.IO.Path.GetDirectoryName(fullName) ?? ""; }
        }

        public string FullName
        {
            get { return fullName; }
        }

        public Worksheet ActiveSheet
        {
            get { return Active; }
        }

        public Sheets Worksheets { get; }

        public Names Names { get; }

        public CustomXMLParts CustomXMLParts { get; }

        /// <summary>True right after opening or saving; any change sets it to false.</summary>
        public bool Saved { get; set; } = true;

        public void Save()
        {
            if (!System.IO.Path.IsPathRooted(fullName))
            {
                throw new InvalidOperationException("The workbook '" + fullName + "' has no file.");
            }
            WorkbookFile.Save(this, fullName);
            Saved = true;
        }

        public void Activate()
        {
            application.Workbooks.Activate(this);
        }

        internal Worksheet InsertSheet(int index, string name)
        {
            var sheet = new Worksheet(this, name);
            SheetList.Insert(index, sheet);
            if (Active == null)
            {
                Active = sheet;
            }
            return sheet;
        }
    }

    /// <summary>Workbook.Worksheets: indexed by name or by 1-based number.</summary>
    public sealed class Sheets
    {
        private readonly Workbook workbook;

        internal Sheets(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public int Count
        {
            get { return workbook.SheetList.Count; }
        }

        /// <summary>Throws for an unknown name or number, as Excel does.</summary>
        public Worksheet this[object Index]
        {
            get
            {
                Worksheet found = null;
                if (Index is string)
                {
                    found = workbook.SheetList.FirstOrDefault(sheet => string.Equals(sheet.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                }
                else if (Index is IConvertible && !(Index is bool))
                {
                    int number = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                    found = number >= 1 && number <= Count ? workbook.SheetList[number - 1] : null;
                }
                if (found == null)
                {
                    throw new ArgumentException("Subscript out of range: there is no sheet '" + Convert.ToString(Index, CultureInfo.InvariantCulture) + "'.");
                }
                return found;
            }
        }

        /// <summary>Adds one sheet after After (the add-in always names After:) and activates it like Excel does.</summary>
        public Worksheet Add(object After)
        {
            int index = workbook.SheetList.IndexOf((Worksheet)After) + 1;
            int number = workbook.SheetList.Count + 1;
            while (workbook.SheetList.Any(sheet => string.Equals(sheet.Name, "Tabelle" + number.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)))
            {
                number++;
            }
            Worksheet added = workbook.InsertSheet(index, "Tabelle" + number.ToString(CultureInfo.InvariantCulture));
            added.Activate();
            workbook.Saved = false;
            return added;
        }
    }

    /// <summary>Workbook.Names: the defined names of the workbook.</summary>
    public sealed class Names
    {
        private readonly Workbook workbook;

        internal Names(Workbook workbook)
        {
            this.workbook = workbook;
        }

        internal List<DefinedName> List { get; } = new List<DefinedName>();

        /// <summary>By name; throws when there is no such name.</summary>
        public DefinedName Item(object Index)
        {
            DefinedName found = Find(Convert.ToString(Index, CultureInfo.InvariantCulture));
            if (found == null)
            {
                throw new ArgumentException("There is no defined name '" + Convert.ToString(Index, CultureInfo.InvariantCulture) + "'.");
            }
            return found;
        }

        /// <summary>Adds the name, replacing one of the same name, e.g. Add("Einheiten", "='Listen'!$A$2:$A$4").</summary>
        public DefinedName Add(object Name = null, object RefersTo = null)
        {
            string text = (Convert.ToString(Name, CultureInfo.InvariantCulture) ?? "").Trim();
            if (text.Length == 0 || text.Any(char.IsWhiteSpace))
            {
                throw new ArgumentException("'" + text + "' is not a valid name.");
            }

            DefinedName existing = Find(text);
            if (existing != null)
            {
                List.Remove(existing);
            }
            var defined = new DefinedName(this, text, Convert.ToString(RefersTo, CultureInfo.InvariantCulture) ?? "");
            List.Add(defined);
            workbook.Saved = false;
            return defined;
        }

        internal DefinedName Find(string name)
        {
            return List.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Remove(DefinedName name)
        {
            List.Remove(name);
            workbook.Saved = false;
        }
    }

    /// <summary>One defined name (Excel's Name object).</summary>
    public sealed class DefinedName
    {
        private readonly Names owner;

        internal DefinedName(Names owner, string name, string refersTo)
        {
            this.owner = owner;
            Name = name;
            RefersTo = refersTo;
        }

        public string Name { get; }

        /// <summary>The formula the name stands for, e.g. "='Listen'!$A$2:$A$4".</summary>
        public string RefersTo { get; }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    /// <summary>Workbook.CustomXMLParts: a 1-based collection of XML documents kept in the workbook.</summary>
    public sealed class CustomXMLParts
    {
        private readonly Workbook workbook;

        internal CustomXMLParts(Workbook workbook)
        {
            this.workbook = workbook;
        }

        internal List<CustomXMLPart> List { get; } = new List<CustomXMLPart>();

        public int Count
        {
            get { return List.Count; }
        }

        public CustomXMLPart Item(object Index)
        {
            int number = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
            if (number < 1 || number > List.Count)
            {
                throw new ArgumentException("There is no custom XML part " + number.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return List[number - 1];
        }

        /// <summary>Adds a part holding the XML; XML that is not well-formed throws, as in Excel.</summary>
        public CustomXMLPart Add(object XML = null, object SchemaCollection = null)
        {
            string xml = Convert.ToString(XML, CultureInfo.InvariantCulture) ?? "";
            var part = new CustomXMLPart(this, xml, RootNamespace(xml));
            List.Add(part);
            workbook.Saved = false;
            return part;
        }

        internal void Remove(CustomXMLPart part)
        {
            List.Remove(part);
            workbook.Saved = false;
        }

        private static string RootNamespace(string xml)
        {
            if (xml.Trim().Length == 0)
            {
                return "";
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                string namespaceUri = reader.NamespaceURI;
                // Reading to the end makes malformed XML fail here rather than later.
                while (reader.Read())
                {
                }
                return namespaceUri;
            }
        }
    }

    public sealed class CustomXMLPart
    {
        private readonly CustomXMLParts owner;

        internal CustomXMLPart(CustomXMLParts owner, string xml, string namespaceUri)
        {
            this.owner = owner;
            XML = xml;
            NamespaceURI = namespaceUri;
        }

        /// <summary>The namespace of the root element; empty when it has none.</summary>
        public string NamespaceURI { get; }

        public string XML { get; }

        public void Delete()
        {
            owner.Remove(this);
        }
    }
}
