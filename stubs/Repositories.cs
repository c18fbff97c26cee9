// Stand-in for ABP Framework (Volo.Abp.Domain.Repositories): EF Core repositories of the current tenant, saving each write.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Domain.Repositories;

public interface IRepository<TEntity, TKey>
{
    AsyncQueryableExecuter AsyncExecuter { get; }
    Task<TEntity> GetAsync(TKey id);
    Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate);
    Task<List<TEntity>> GetListAsync(bool includeDetails = false);
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);
    Task<IQueryable<TEntity>> GetQueryableAsync();
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
    Task DeleteAsync(TKey id);
}

public class AsyncQueryableExecuter
{
    public Task<List<T>> ToListAsync<T>(IQueryable<T> query) => query.ToListAsync();
    public Task<int> CountAsync<T>(IQueryable<T> query) => query.CountAsync();
}

public class EfCoreRepository<TDbContext, TEntity, TKey>(TDbContext dbContext, ICurrentTenant currentTenant) : IRepository<TEntity, TKey>
    where TDbContext : DbContext where TEntity : AggregateRoot<TKey>, IMultiTenant
{
    public AsyncQueryableExecuter AsyncExecuter { get; } = new();
    private IQueryable<TEntity> Query => dbContext.Set<TEntity>().Where(e => e.TenantId == currentTenant.Id);
    public async Task<TEntity> GetAsync(TKey id) =>
        await FindAsync(e => e.Id.Equals(id)) ?? throw new EntityNotFoundException(typeof(TEntity), id);
    public Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate) => Query.FirstOrDefaultAsync(predicate);
    /// <summary>
    /// includeDetails is ignored here; ABP loads details when it is true.
    /// </summary>
    public Task<List<TEntity>> GetListAsync(bool includeDetails = false) => Query.ToListAsync();
    public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => Query.Where(predicate).ToListAsync();
    public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult(Query);

    public Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
    {
        entity.TenantId = currentTenant.Id;
        return SaveAsync(dbContext.Add(entity).Entity);
    }

    public Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false) => SaveAsync(dbContext.Update(entity).Entity);
    /// <summary>
    /// Throws for a missing id, where ABP's DeleteAsync returns quietly.
    /// </summary>
    public async Task DeleteAsync(TKey id) => await SaveAsync(dbContext.Remove(await GetAsync(id)).Entity);

    /// <summary>
    /// Every write saves at once, ignoring autoSave, which in ABP leaves saving to the unit of work
    /// when false.
    /// </summary>
    private async Task<TEntity> SaveAsync(TEntity entity)
    {
        await dbContext.SaveChangesAsync();
        return entity;
    }
}
