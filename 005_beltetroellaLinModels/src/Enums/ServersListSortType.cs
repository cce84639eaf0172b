namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// How a server list is sorted: by the servers' priority (Optimal) or by name (Alphabetical). The
/// second names stand for the same values, since the callers read one type under either name.
/// </summary>
public enum ServersListSortType
{
   Optimal = 0,
   Alphabetical,

   Default = Optimal,
   Random = Optimal,
   Ascending = Alphabetical
}
