// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Enums): kinds of database script.
namespace Prireto.Common.DataAccess.Enums;

/// <summary>
/// Kind of database object a script handles; the member order is the order scripts run in.
/// </summary>
public enum DatabaseObjectType
{
    Table,
    Function,
    View,
    MaterializedView,
    Procedure,
    Trigger,
    Data
}
