// Stand-in for ABP Framework (Volo.Abp.MultiTenancy): the current tenant, kept per async flow.
namespace Volo.Abp.MultiTenancy;

public interface IMultiTenant { Guid? TenantId { get; set; } }

public interface ICurrentTenant { Guid? Id { get; } IDisposable Change(Guid? id); }

public class CurrentTenant : ICurrentTenant
{
    private static readonly AsyncLocal<Guid?> Current = new();
    public Guid? Id => Current.Value;

    /// <summary>
    /// ABP's Change also takes an optional tenant name.
    /// </summary>
    public IDisposable Change(Guid? id)
    {
        var previous = Current.Value;
        Current.Value = id;
        return new DisposeAction(() => Current.Value = previous);
    }

    private sealed class DisposeAction(Action action) : IDisposable { public void Dispose() => action(); }
}
