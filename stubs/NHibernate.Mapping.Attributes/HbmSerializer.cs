// Replacement for NHibernate.Mapping.Attributes.HbmSerializer (the NHibernate.Mapping.Attributes
// package is not served here). Writes one hibernate-mapping document (urn:nhibernate-mapping-2.2)
// for every type of an assembly that carries [Class]; with Validate set, the document is checked
// against the mapping schema shipped inside NHibernate before it is handed out.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Schema;

namespace NHibernate.Mapping.Attributes;

public class HbmSerializer
{
    private static readonly XNamespace Ns = "urn:nhibernate-mapping-2.2";

    public static HbmSerializer Default { get; } = new();

    public bool Validate { get; set; }

    public MemoryStream Serialize(Assembly assembly)
    {
        var root = new XElement(Ns + "hibernate-mapping");
        foreach (var type in LoadableTypes(assembly).Where(t => t.IsDefined(typeof(ClassAttribute), false))
                     .OrderBy(t => t.FullName, StringComparer.Ordinal))
            root.Add(ClassElement(type));
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        if (Validate)
            doc.Validate(MappingSchema(), (_, e) =>
                throw new MappingException($"hbm.xml generated from {assembly.GetName().Name} is invalid: {e.Message}"));
        var stream = new MemoryStream();
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true)) doc.Save(writer);
        stream.Position = 0;
        return stream;
    }

    private static IEnumerable<System.Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null);
        }
    }

    private static XElement ClassElement(System.Type type)
    {
        var cls = Element(type.GetCustomAttribute<ClassAttribute>(false), TypeName(type));
        var members = type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m is PropertyInfo or FieldInfo)
            .OrderBy(m => m.MetadataToken)
            .Select(MemberElement)
            .Where(e => e != null)
            .ToList();
        // The id (or composite-id) must stand first in a class element.
        cls.Add(members.Where(IsId), members.Where(e => !IsId(e)));
        return cls;
    }

    private static bool IsId(XElement e) => e.Name.LocalName is "id" or "composite-id";

    /// <summary>
    /// The attributes of one member, by position: the first is the member's element, the next ones
    /// its children (key, many-to-many, one-to-many, key-property). A [Column] goes into the
    /// element before it, unless that element already names its column; a member with [Column]
    /// alone is not mapped.
    /// </summary>
    private static XElement MemberElement(MemberInfo member)
    {
        var attributes = member.GetCustomAttributes<BaseAttribute>(false).OrderBy(a => a.Position).ToList();
        if (attributes.Count == 0 || attributes[0] is ColumnAttribute) return null;
        var top = attributes[0];
        var element = Element(top, top.Element is "id" or "property" or "many-to-one" or "set" or "bag" ? member.Name : null);
        if (top is IdAttribute { Generator: not null } id)
            element.Add(new XElement(Ns + "generator", new XAttribute("class", id.Generator)));
        var last = top;
        var lastElement = element;
        foreach (var attribute in attributes.Skip(1))
        {
            if (attribute is ColumnAttribute)
            {
                if (!last.Values.ContainsKey("column")) lastElement.Add(Element(attribute, null));
                continue;
            }
            lastElement = Element(attribute, null);
            last = attribute;
            element.Add(lastElement);
        }
        return element;
    }

    private static XElement Element(BaseAttribute attribute, string defaultName)
    {
        var element = new XElement(Ns + attribute.Element);
        if (defaultName != null && !attribute.Values.ContainsKey("name")) element.Add(new XAttribute("name", defaultName));
        foreach (var (name, value) in attribute.Values) element.Add(new XAttribute(name, Text(value)));
        return element;
    }

    private static string Text(object value) => value switch
    {
        bool b => b ? "true" : "false",
        System.Type t => TypeName(t),
        Enum e => string.Concat(e.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString())),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static string TypeName(System.Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

    private static XmlSchemaSet MappingSchema()
    {
        var schemas = new XmlSchemaSet();
        using var xsd = typeof(ISession).Assembly.GetManifestResourceStream("NHibernate.nhibernate-mapping.xsd");
        schemas.Add(XmlSchema.Read(xsd, null));
        return schemas;
    }
}
