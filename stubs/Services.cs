// Stand-in for ABP Framework (Volo.Abp.Application.Services); a permission is granted when listed under Permissions:Granted.
using System.Linq.Dynamic.Core;
using Mapster;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Application.Services;

public interface IApplicationService;

public class AbpAuthorizationException(string policyName) : Exception($"Permission {policyName} is not granted");

public abstract class ApplicationService : IApplicationService
{
    /// <summary>
    /// ABP fills this by property injection; here Program's Create sets it.
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }

    protected ICurrentTenant CurrentTenant => ServiceProvider.GetRequiredService<ICurrentTenant>();

    protected virtual Task CheckPolicyAsync(string policyName) => string.IsNullOrEmpty(policyName)
        || ServiceProvider.GetRequiredService<IConfiguration>().GetSection("Permissions:Granted").Get<string[]>()?.Contains(policyName) == true
        ? Task.CompletedTask : throw new AbpAuthorizationException(policyName);
}

public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>(IRepository<TEntity, TKey> repository)
    : ApplicationService where TGetListInput : PagedAndSortedResultRequestDto
{
    protected virtual string CreatePolicyName { get; set; }
    protected virtual string UpdatePolicyName { get; set; }
    protected virtual string DeletePolicyName { get; set; }
    protected IRepository<TEntity, TKey> Repository { get; } = repository;
    /// <summary>
    /// Neither GetAsync nor GetListAsync checks a policy here, unlike ABP's get and get-list policy
    /// names.
    /// </summary>
    public virtual async Task<TEntityDto> GetAsync(TKey id) => await MapToGetOutputDtoAsync(await GetEntityByIdAsync(id));

    public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
    {
        var query = await CreateFilteredQueryAsync(input);
        var totalCount = await Repository.AsyncExecuter.CountAsync(query);
        query = query.OrderBy(input.Sorting.IsNullOrWhiteSpace() ? "Id" : input.Sorting).Skip(input.SkipCount).Take(input.MaxResultCount);
        return new(totalCount, await MapToGetListOutputDtosAsync(await Repository.AsyncExecuter.ToListAsync(query)));
    }

    public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
    {
        await CheckPolicyAsync(CreatePolicyName);
        return await MapToGetOutputDtoAsync(await Repository.InsertAsync(input.Adapt<TEntity>(), autoSave: true));
    }

    /// <summary>
    /// Abstract here, while ABP's CrudAppService implements update and delete itself.
    /// </summary>
    public abstract Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
    public abstract Task DeleteAsync(TKey id);
    protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => Repository.GetQueryableAsync();
    protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);
    protected virtual Task MapToEntityAsync(TUpdateInput input, TEntity entity) => Task.FromResult(input.Adapt(entity));
    protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(entity.Adapt<TEntityDto>());
    protected virtual Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities) => Task.FromResult(entities.Adapt<List<TEntityDto>>());
    protected virtual Task DeleteByIdAsync(TKey id) => Repository.DeleteAsync(id);
}
