// Stand-in for the maker's PELSATRA.EFCore library (not published): the context contract.
namespace PELSATRA.EFCore;

public interface IDbContext
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
