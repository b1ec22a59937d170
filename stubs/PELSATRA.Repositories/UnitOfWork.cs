// Stand-in for the maker's PELSATRA.Repositories library: EF Core implementation. Saving publishes the
// domain events that the saved models raised with AddDomainEvent, through MediatR.
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace PELSATRA.Repositories;

public class Repository<T> : IRepository<T> where T : class
{
    private readonly DbContext _context;

    public Repository(DbContext context) => _context = context;

    public IQueryable<T> Entities => _context.Set<T>();

    public async Task<IEnumerable<T>> GetAll(bool asNoTracking = false) =>
        await (asNoTracking ? _context.Set<T>().AsNoTracking() : _context.Set<T>()).ToListAsync();

    public async Task<T?> GetById(int id, bool asNoTracking = false) =>
        asNoTracking
            ? await _context.Set<T>().AsNoTracking().FirstOrDefaultAsync(e => EF.Property<int>(e, "Id") == id)
            : await _context.Set<T>().FindAsync(id);

    /// <summary>Adds the entity and stores it at once (a repository used without a unit of work persists its additions too).</summary>
    public async Task Add(T entity)
    {
        await _context.Set<T>().AddAsync(entity);
        await _context.SaveChangesAsync();
    }

    public Task Insert(T entity) => Add(entity);

    public Task Update(T entity)
    {
        _context.Set<T>().Update(entity);
        return Task.CompletedTask;
    }

    public Task Delete(T entity)
    {
        _context.Set<T>().Remove(entity);
        return Task.CompletedTask;
    }
}

public class UnitOfWork<TContext> : IUnitOfWork where TContext : DbContext
{
    private readonly TContext _context;
    private readonly IPublisher _publisher;

    public UnitOfWork(TContext context, IPublisher publisher)
    {
        _context = context;
        _publisher = publisher;
    }

    public IRepository<T> Repository<T>() where T : class => new Repository<T>(_context);

    public async Task Save(CancellationToken cancellationToken = default)
    {
        var models = _context.ChangeTracker.Entries<BaseModel>()
            .Select(e => e.Entity)
            .Where(m => m.DomainEvents.Count > 0)
            .ToList();
        var events = models.SelectMany(m => m.DomainEvents).ToList();
        models.ForEach(m => m.ClearDomainEvents());

        await _context.SaveChangesAsync(cancellationToken);

        foreach (var domainEvent in events)
        {
            await _publisher.Publish(domainEvent, cancellationToken);
        }
    }
}
