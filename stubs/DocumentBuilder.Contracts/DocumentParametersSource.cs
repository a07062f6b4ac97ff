// Stand-in for the maker's DocumentBuilder.Contracts package (not served by any registry):
// the document-build parameters that Core carries inside its build-and-send tasks.
namespace DocumentBuilder.Contracts;

public class DocumentParametersSource
{
    /// <summary>The group classifier the document is filed under; Core defaults it to the tenant code.</summary>
    public string Group { get; set; }
}
