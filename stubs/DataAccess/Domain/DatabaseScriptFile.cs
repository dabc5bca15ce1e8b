// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Domain): one SQL script to run.
using Prireto.Common.DataAccess.Enums;

namespace Prireto.Common.DataAccess.Domain;

/// <summary>
/// A script: Name is the file name without ".sql", ResourceName where it came from, Content the
/// SQL, ContentType the kind of object it creates.
/// </summary>
public class DatabaseScriptFile
{
    public string Name { get; set; } = "";

    public string ResourceName { get; set; } = "";

    public string Content { get; set; } = "";

    public DatabaseObjectType ContentType { get; set; }
}
