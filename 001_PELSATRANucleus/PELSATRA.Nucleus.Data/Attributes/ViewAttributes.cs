namespace PELSATRA.Nucleus.Data.Attributes;

/// <summary>The item (class) or the value (property) links to a page: <see cref="Path"/>/{id}, the id read from the property <see cref="IdProperty"/>.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class LinkAttribute : Attribute
{
    public LinkAttribute(string path, string idProperty = "Id")
    {
        Path = path;
        IdProperty = idProperty;
    }

    public string Path { get; set; }
    public string IdProperty { get; set; }
}

/// <summary>The property is shown on cards, not in tables; <see cref="Download"/>: its value is a file key offered for download.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class CardAttribute : Attribute
{
    public bool Download { get; set; }
}
