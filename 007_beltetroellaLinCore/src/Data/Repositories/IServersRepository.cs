/*
 * Contract for storing country and server lists grouped under a code. It offers whole-group
 * replace and clear, a favourite toggle addressed by server id, and a store-creation step.
 */
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Core.Data.Repositories;

public interface IServersRepository
{
    Task<List<CountryServer>> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task ReplaceForCodeAsync(string code, IReadOnlyList<CountryServer> countryServers, CancellationToken cancellationToken = default);
    Task ClearForCodeAsync(string code, CancellationToken cancellationToken = default);
    Task UpdateServerFavoriteAsync(int serverId, bool isFavorite, CancellationToken cancellationToken = default);
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
