// Replacement for FastReport.Report and its report objects (the FastReport package is not
// served here). A plain stand-in, not a report designer engine: Load reads a plain .frx, an XML
// tree of bands holding TextObjects, e.g.
//   <Report><ReportPage>
//     <ReportTitleBand Name="Title"><TextObject Text="Devices"/></ReportTitleBand>
//     <PageHeaderBand Name="Header"><TextObject Text="Model"/></PageHeaderBand>
//     <DataBand Name="Data" DataSource="Hosts"><TextObject Text="[Hosts.Model]"/></DataBand>
//   </ReportPage></Report>
// Prepare turns it into table rows: each band gives one row of its TextObjects' texts, a DataBand
// one row per row of its data source (a name given to RegisterData, or "Parent.ListProperty" for
// a list of the parent's current row), with its DataHeaderBand before the rows, other inner bands
// after them and inner DataBands after each row. "[Source.Property]" in a text is the property of
// that source's current row. BeforePrint fires before a band or text is printed; a band or text
// with Visible false is left out (a text as an empty cell).
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public class Base
    {
        internal readonly List<Base> Objects = new List<Base>();
        internal Base Parent;
        internal string TypeName;

        public string Name { get; set; }

        public bool Visible { get; set; } = true;

        public Report Report => this as Report ?? Parent?.Report;

        public event EventHandler BeforePrint;

        internal bool Print()
        {
            BeforePrint?.Invoke(this, EventArgs.Empty);
            return Visible;
        }
    }

    public class BandBase : Base
    {
    }

    public class DataBand : BandBase
    {
        internal string DataSource;
    }

    public class TextObject : Base
    {
        public string Text { get; set; }
    }

    public class Report : Base
    {
        private static readonly Regex Expression = new Regex(@"\[([^\[\]]+)\]");
        private readonly Dictionary<string, DataSourceBase> _dataSources = new Dictionary<string, DataSourceBase>();

        /// <summary>The prepared table: one entry per printed band row; Header is true for rows not from a DataBand.</summary>
        internal readonly List<(List<string> Cells, bool Header)> Rows = new List<(List<string>, bool)>();

        public void RegisterData(IEnumerable data, string name) =>
            _dataSources[name] = new DataSourceBase { Name = name, Rows = data };

        public DataSourceBase GetDataSource(string name) => _dataSources.GetValueOrDefault(name);

        public void Load(string fileName)
        {
            Objects.Clear();
            var root = XElement.Load(fileName);
            Name = (string)root.Attribute("ReportName") ?? Path.GetFileNameWithoutExtension(fileName);
            foreach (var element in root.Elements())
                Read(element, this);
        }

        public Base FindObject(string name) => Find(this, name);

        public void Prepare()
        {
            Rows.Clear();
            PrintBands(this);
        }

        public void Export(ExportBase export, Stream stream) => export.Export(this, stream);

        private static void Read(XElement element, Base parent)
        {
            var type = element.Name.LocalName;
            Base obj = type switch
            {
                "DataBand" => new DataBand { DataSource = (string)element.Attribute("DataSource") },
                "TextObject" => new TextObject { Text = (string)element.Attribute("Text") ?? string.Empty },
                _ when type.EndsWith("Band") => new BandBase(),
                _ => new Base()
            };
            obj.TypeName = type;
            obj.Name = (string)element.Attribute("Name");
            obj.Visible = (string)element.Attribute("Visible") != "false";
            obj.Parent = parent;
            parent.Objects.Add(obj);
            foreach (var child in element.Elements())
                Read(child, obj);
        }

        private static Base Find(Base obj, string name) =>
            obj.Name == name ? obj : obj.Objects.Select(x => Find(x, name)).FirstOrDefault(x => x != null);

        private void PrintBands(Base container)
        {
            foreach (var obj in container.Objects)
            {
                if (obj is BandBase band)
                    PrintBand(band);
                else if (obj is not TextObject)
                    PrintBands(obj);
            }
        }

        private void PrintBand(BandBase band)
        {
            if (!band.Print())
                return;
            if (band is not DataBand dataBand)
            {
                PrintRow(band, true);
                PrintBands(band);
                return;
            }

            var source = ResolveDataSource(dataBand.DataSource);
            var rows = source?.Rows?.Cast<object>().ToList() ?? new List<object>();
            if (rows.Count == 0)
                return;
            var inner = band.Objects.OfType<BandBase>().ToList();
            inner.Where(x => x.TypeName == "DataHeaderBand").ToList().ForEach(PrintBand);
            foreach (var row in rows)
            {
                source.CurrentRow = row;
                PrintRow(band, false);
                inner.OfType<DataBand>().ToList().ForEach(PrintBand);
            }

            inner.Where(x => x is not DataBand && x.TypeName != "DataHeaderBand").ToList().ForEach(PrintBand);
        }

        private void PrintRow(BandBase band, bool header)
        {
            var cells = band.Objects.OfType<TextObject>().Select(x => x.Print() ? Evaluate(x.Text) : string.Empty).ToList();
            if (cells.Count > 0)
                Rows.Add((cells, header));
        }

        /// <summary>A registered data source, or the list property of a parent source's current row.</summary>
        private DataSourceBase ResolveDataSource(string name)
        {
            if (name == null)
                return null;
            if (_dataSources.TryGetValue(name, out var source) && !source.Nested)
                return source;
            var (parent, path) = Split(name);
            if (parent == null)
                return null;
            source ??= _dataSources[name] = new DataSourceBase { Name = name, Nested = true };
            source.Rows = GetValue(parent.CurrentRow, path) as IEnumerable;
            return source;
        }

        private string Evaluate(string text) => Expression.Replace(text, match =>
        {
            var (source, path) = Split(match.Groups[1].Value.Trim());
            return source == null ? match.Value : GetValue(source.CurrentRow, path)?.ToString() ?? string.Empty;
        });

        /// <summary>The registered data source with the longest name that starts the path, and the rest of the path.</summary>
        private (DataSourceBase, string) Split(string path)
        {
            var source = _dataSources.Values.Where(x => path.StartsWith(x.Name + ".") && x.Name != path)
                .OrderByDescending(x => x.Name.Length).FirstOrDefault();
            return (source, source == null ? null : path.Substring(source.Name.Length + 1));
        }

        private static object GetValue(object row, string path)
        {
            foreach (var name in path.Split('.'))
                row = row?.GetType().GetProperty(name)?.GetValue(row);
            return row;
        }
    }
}

namespace FastReport.Data
{
    public class DataSourceBase
    {
        internal IEnumerable Rows;
        internal bool Nested;

        public string Name { get; internal set; }

        public object CurrentRow { get; internal set; }
    }
}
