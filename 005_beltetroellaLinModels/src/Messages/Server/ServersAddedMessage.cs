namespace beltetro.ellaLin.Models.Messages.Server;

/// <summary>
/// Sent after requested servers were added to the list: how many, and their countries.
/// </summary>
public class ServersAddedMessage(int count, List<string> countryNames)
{
   public int Count { get; } = count;
   public List<string> CountryNames { get; } = countryNames;
}
