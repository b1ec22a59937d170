// Stand-in for the maker's PELSATRA.Repositories library (not published): the unit of work and
// repositories the handlers are written against, implemented over an EF Core DbContext.
namespace PELSATRA.Repositories;

public interface IRepository<T> where T : class
{
    IQueryable<T> Entities { get; }

    Task<IEnumerable<T>> GetAll(bool asNoTracking = false);

    Task<T?> GetById(int id, bool asNoTracking = false);

    Task Add(T entity);

    Task Insert(T entity);

    Task Update(T entity);

    Task Delete(T entity);
}

public interface IUnitOfWork
{
    IRepository<T> Repository<T>() where T : class;

    Task Save(CancellationToken cancellationToken = default);
}
