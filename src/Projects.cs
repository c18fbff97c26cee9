/*
 * Tenant-scoped domain model and its storage: ProjectInfo and UnitProject, the latter linked to
 * its parent by ProjectId, both kept in one EF Core context. The repository interfaces add nothing
 * to IRepository, so Program can register a concrete class per entity. Each repository hands the
 * current tenant to its base, which limits queries to that tenant and stamps it on inserts.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.ProjectManagement.Projects;

public class ProjectInfo : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; } public string SysNo { get; set; } public string Name { get; set; } public string Code { get; set; } public DateTime StartTime { get; set; }
}

public class UnitProject : AggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// ProjectId is a plain column with no navigation, so the database does not check that the
    /// project exists.
    /// </summary>
    public Guid? TenantId { get; set; } public string SysNo { get; set; } public Guid ProjectId { get; set; }
    public string Name { get; set; } public string Code { get; set; } public int Year { get; set; }
}

public interface IProjectInfoRepository : IRepository<ProjectInfo, Guid>;

public interface IUnitProjectRepository : IRepository<UnitProject, Guid>;

public interface IProjectInfoAppService : IApplicationService;

public interface IUnitProjectAppService : IApplicationService;

public class ProjectManagementDbContext(DbContextOptions<ProjectManagementDbContext> options) : DbContext(options)
{
    public DbSet<ProjectInfo> ProjectInfos => Set<ProjectInfo>();
    public DbSet<UnitProject> UnitProjects => Set<UnitProject>();
}

public class EfCoreProjectInfoRepository(ProjectManagementDbContext dbContext, ICurrentTenant currentTenant)
    : EfCoreRepository<ProjectManagementDbContext, ProjectInfo, Guid>(dbContext, currentTenant), IProjectInfoRepository;

public class EfCoreUnitProjectRepository(ProjectManagementDbContext dbContext, ICurrentTenant currentTenant)
    : EfCoreRepository<ProjectManagementDbContext, UnitProject, Guid>(dbContext, currentTenant), IUnitProjectRepository;
