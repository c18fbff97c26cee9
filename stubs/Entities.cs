// Stand-in for ABP Framework (Volo.Abp.Domain.Entities).
namespace Volo.Abp.Domain.Entities;

/// <summary>
/// Unlike ABP, Id has a public setter.
/// </summary>
public abstract class AggregateRoot<TKey> { public TKey Id { get; set; } }

public class EntityNotFoundException(Type entityType, object id) : Exception($"There is no {entityType.Name} with id {id}");
