/*
 * Contract for storing a set of code strings: read them all, add one, remove several, clear them,
 * and make sure the backing store exists.
 */
namespace beltetro.ellaLin.Core.Data.Repositories;

public interface IRequestedCountriesRepository
{
    Task<List<string>> GetAllAsync(CancellationToken cancellationToken = default);
    Task AddAsync(string code, CancellationToken cancellationToken = default);
    Task RemoveRangeAsync(IEnumerable<string> codes, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
