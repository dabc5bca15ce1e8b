// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Utils): SQL scripts from embedded resources.
using System.Reflection;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;

namespace Prireto.Common.DataAccess.Utils;

/// <summary>
/// Collects the assembly's embedded ".sql" resources under a Scripts folder:
/// Scripts/&lt;Kind&gt;/&lt;name&gt;.sql for the schema and
/// Scripts/Operators/&lt;operatorKey&gt;/&lt;Kind&gt;/&lt;name&gt;.sql for one operator, Kind being a
/// DatabaseObjectType name. Scripts are ordered by kind (enum order), schema scripts before
/// operator scripts, then by operator key and file name (ordinal).
/// </summary>
public class DatabaseScriptBuilder(Assembly assembly)
{
    private const string Folder = ".Scripts.";

    public IList<DatabaseScriptFile> Build() => Collect(_ => true);

    public IList<DatabaseScriptFile> BuildForOperator(string operatorKey) =>
        Collect(op => string.Equals(op, operatorKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// include gets the operator key of each script, null for a schema script.
    /// </summary>
    private List<DatabaseScriptFile> Collect(Func<string?, bool> include)
    {
        var scripts = new List<(DatabaseScriptFile File, string? Operator)>();
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            var start = resource.IndexOf(Folder, StringComparison.Ordinal);
            if (start < 0 || !resource.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                continue;

            // "Table.agency" or "Operators.ndov.Procedure.match_ndov_lines"
            var path = resource[(start + Folder.Length)..^".sql".Length];
            string? op = null;
            if (path.StartsWith("Operators.", StringComparison.Ordinal))
            {
                var operatorParts = path.Split('.', 3);
                op = operatorParts[1];
                path = operatorParts.Length > 2 ? operatorParts[2] : "";
            }

            var kindAndName = path.Split('.', 2);
            if (kindAndName.Length < 2 || !Enum.TryParse<DatabaseObjectType>(kindAndName[0], out var kind) || !Enum.IsDefined(kind))
                throw new InvalidOperationException($"Script resource '{resource}' is not in a known kind folder.");

            if (!include(op))
                continue;

            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            scripts.Add((new DatabaseScriptFile
            {
                Name = kindAndName[1],
                ResourceName = resource,
                Content = reader.ReadToEnd(),
                ContentType = kind
            }, op));
        }

        return scripts
            .OrderBy(x => x.File.ContentType)
            .ThenBy(x => x.Operator is not null)
            .ThenBy(x => x.Operator, StringComparer.Ordinal)
            .ThenBy(x => x.File.Name, StringComparer.Ordinal)
            .Select(x => x.File)
            .ToList();
    }
}
