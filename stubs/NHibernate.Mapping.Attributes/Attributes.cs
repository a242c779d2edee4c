// Replacement for the mapping attributes of NHibernate.Mapping.Attributes (the package is not served
// here): class, id, composite-id, key-property, property, many-to-one, set, bag, key, many-to-many,
// one-to-many and column, with the named arguments the entities use.
namespace NHibernate.Mapping.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public class ClassAttribute : BaseAttribute
{
    public ClassAttribute() : base(0) { }
    internal override string Element => "class";
    public string Table { get => Get<string>("table"); set => Put("table", value); }
    public string Schema { get => Get<string>("schema"); set => Put("schema", value); }
    public string Catalog { get => Get<string>("catalog"); set => Put("catalog", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class IdAttribute : BaseAttribute
{
    public IdAttribute() : base(0) { }
    public IdAttribute(int position) : base(position) { }
    internal override string Element => "id";
    public string Name { get => Get<string>("name"); set => Put("name", value); }
    public string Column { get => Get<string>("column"); set => Put("column", value); }

    /// <summary>Class of the id generator, written as the id's generator element.</summary>
    public string Generator { get; set; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class CompositeIdAttribute : BaseAttribute
{
    public CompositeIdAttribute(int position) : base(position) { }
    internal override string Element => "composite-id";
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public class KeyPropertyAttribute : BaseAttribute
{
    public KeyPropertyAttribute(int position) : base(position) { }
    internal override string Element => "key-property";
    public string Name { get => Get<string>("name"); set => Put("name", value); }
    public string Column { get => Get<string>("column"); set => Put("column", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class PropertyAttribute : BaseAttribute
{
    public PropertyAttribute() : base(0) { }
    internal override string Element => "property";
    public string Name { get => Get<string>("name"); set => Put("name", value); }
    public string Column { get => Get<string>("column"); set => Put("column", value); }
    public bool NotNull { get => Get<bool>("not-null"); set => Put("not-null", value); }
    public int Length { get => Get<int>("length"); set => Put("length", value); }
    public bool Unique { get => Get<bool>("unique"); set => Put("unique", value); }
    public string Index { get => Get<string>("index"); set => Put("index", value); }
    public string Access { get => Get<string>("access"); set => Put("access", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ManyToOneAttribute : BaseAttribute
{
    public ManyToOneAttribute() : base(0) { }
    internal override string Element => "many-to-one";
    public string Column { get => Get<string>("column"); set => Put("column", value); }
    public Laziness Lazy { get => Get<Laziness>("lazy"); set => Put("lazy", value); }
    public bool Insert { get => Get<bool>("insert"); set => Put("insert", value); }
    public bool Update { get => Get<bool>("update"); set => Put("update", value); }
    public bool NotNull { get => Get<bool>("not-null"); set => Put("not-null", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class SetAttribute : BaseAttribute
{
    public SetAttribute(int position) : base(position) { }
    internal override string Element => "set";
    public string Table { get => Get<string>("table"); set => Put("table", value); }
    public CollectionLazy Lazy { get => Get<CollectionLazy>("lazy"); set => Put("lazy", value); }
    public string Cascade { get => Get<string>("cascade"); set => Put("cascade", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class BagAttribute : BaseAttribute
{
    public BagAttribute(int position) : base(position) { }
    internal override string Element => "bag";
    public string Name { get => Get<string>("name"); set => Put("name", value); }
    public CollectionLazy Lazy { get => Get<CollectionLazy>("lazy"); set => Put("lazy", value); }
    public bool Inverse { get => Get<bool>("inverse"); set => Put("inverse", value); }
    public string Cascade { get => Get<string>("cascade"); set => Put("cascade", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class KeyAttribute : BaseAttribute
{
    public KeyAttribute(int position) : base(position) { }
    internal override string Element => "key";
    public string Column { get => Get<string>("column"); set => Put("column", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ManyToManyAttribute : BaseAttribute
{
    public ManyToManyAttribute(int position) : base(position) { }
    internal override string Element => "many-to-many";
    public System.Type ClassType { get => Get<System.Type>("class"); set => Put("class", value); }
    public string Column { get => Get<string>("column"); set => Put("column", value); }
    public RestrictedLaziness Lazy { get => Get<RestrictedLaziness>("lazy"); set => Put("lazy", value); }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class OneToManyAttribute : BaseAttribute
{
    public OneToManyAttribute(int position) : base(position) { }
    internal override string Element => "one-to-many";
    public System.Type ClassType { get => Get<System.Type>("class"); set => Put("class", value); }
}

/// <summary>A column element inside the element of the same member (int.MaxValue: after the others).</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public class ColumnAttribute : BaseAttribute
{
    public ColumnAttribute() : base(int.MaxValue) { }
    internal override string Element => "column";
    public string Name { get => Get<string>("name"); set => Put("name", value); }
}
