// Stand-in for ABP Framework (Volo.Abp.Application.Dtos).
namespace Volo.Abp.Application.Dtos;

public class EntityDto<TKey> { public TKey Id { get; set; } }

/// <summary>
/// Unlike ABP, no range check on these counts.
/// </summary>
public class PagedAndSortedResultRequestDto { public int SkipCount { get; set; } public int MaxResultCount { get; set; } = 10; public string Sorting { get; set; } }

public class ListResultDto<T>(List<T> items) { public List<T> Items { get; } = items; }

public class PagedResultDto<T>(long totalCount, List<T> items) : ListResultDto<T>(items) { public long TotalCount { get; } = totalCount; }
