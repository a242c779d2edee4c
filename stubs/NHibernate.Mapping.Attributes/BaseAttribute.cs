// Replacement for NHibernate.Mapping.Attributes.BaseAttribute (the NHibernate.Mapping.Attributes
// package is not served here). Each attribute stands for one hbm.xml element; its named arguments
// are kept under their hbm.xml attribute names and written out by HbmSerializer.
namespace NHibernate.Mapping.Attributes;

public abstract class BaseAttribute : Attribute
{
    internal readonly Dictionary<string, object> Values = new();

    protected BaseAttribute(int position) => Position = position;

    /// <summary>Order of the elements an attribute group on one member forms (lowest = outer element).</summary>
    public int Position { get; }

    internal abstract string Element { get; }

    protected T Get<T>(string name) => Values.TryGetValue(name, out var v) ? (T)v : default;

    protected void Put(string name, object value)
    {
        if (value == null) Values.Remove(name);
        else Values[name] = value;
    }
}
