/*
 * Integration tests that run Program in memory through WebApplicationFactory, each against its own
 * SQLite file, with one create permission granted through configuration. They mix HTTP calls with
 * direct calls on services resolved from fresh scopes. They check CRUD over HTTP, filtering with
 * sorting and paging, grouping by start year, permissions tied to SysNo, matching by name within a
 * tenant, and unit projects carrying their parent's data.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Xunit;
using static Xunit.Assert;
using Zalvotia.Ics.ProjectManagement.Projects.Dtos;

namespace Zalvotia.Ics.ProjectManagement.Projects.Tests;

public class ProjectManagementTests : IDisposable
{
    private const string Projects = "/api/app/project-info";
    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as an empty database, so
    /// EnsureCreated at startup builds the tables in it.
    /// </summary>
    private readonly string _database = Path.GetTempFileName();
    private readonly WebApplicationFactory<Program> _factory;

    public ProjectManagementTests() => _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
        .UseSetting("ConnectionStrings:Default", $"Data Source={_database}").UseSetting("Permissions:Granted:6", "ProjectManagement.ProjectInfo.Create.X"));

    public void Dispose() => File.Delete(_database);

    /// <summary>
    /// Each call opens a new scope, so services from separate calls work through separate DbContext
    /// instances.
    /// </summary>
    private T Service<T>() => _factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task ProjectsAreServedListedAndDeleted()
    {
        var client = _factory.CreateClient();
        // SysNo is omitted, so the DTO default applies.
        var posted = await client.PostAsJsonAsync(Projects, new { Name = "Alpha", Code = "A1", StartTime = "2024-01-01" });
        var alpha = await posted.Content.ReadFromJsonAsync<ProjectInfoDto>();
        Equal("A1", (await client.GetFromJsonAsync<ProjectInfoDto>($"{Projects}/{alpha.Id}")).Code);
        var service = Service<ProjectInfoAppService>();
        var beta = await service.CreateAsync(new() { Name = "Beta", Code = "B1", StartTime = new(2025, 1, 1) });
        Equal(alpha.Id, Single((await service.GetListAsync(new() { Name = "lph" })).Items).Id);
        // Code 1 matches A1 and B1, so TotalCount is 2; sorted by Name descending they are Beta,
        // Alpha, and skipping one leaves Alpha.
        var page = await service.GetListAsync(new() { Code = "1", Sorting = "Name desc", SkipCount = 1 });
        Equal((2, alpha.Id), (page.TotalCount, Single(page.Items).Id));
        // Each start year should hold one project: 2024 for Alpha, 2025 for Beta.
        var years = (await service.GetAllProjectYearInfoAsync()).OrderBy(x => x.Year).Select(x => (x.Year, Single(x.Projects)));
        Equal([(2024, alpha.Id), (2025, beta.Id)], years);
        await service.DeleteAsync(alpha.Id);
        Equal(404, (int)(await client.GetAsync($"{Projects}/{alpha.Id}")).StatusCode);
    }

    [Fact]
    public async Task SysNoNeedsItsOwnPermissions()
    {
        var service = Service<ProjectInfoAppService>();
        var project = await service.CreateAsync(new() { SysNo = "X" });
        Equal(project.Id, Single((await service.GetAllListAsync("X")).Items).Id);
        await ThrowsAsync<AbpAuthorizationException>(() => service.CreateAsync(new() { SysNo = "Y" }));
        await ThrowsAsync<AbpAuthorizationException>(() => service.UpdateAsync(project.Id, new()));
        await ThrowsAsync<AbpAuthorizationException>(() => service.DeleteAsync(project.Id));
    }

    [Fact]
    public async Task TenantProjectsAreMatchedByName()
    {
        var service = Service<ProjectInfoAppService>();
        var tenant = Guid.NewGuid();
        var first = await service.CreateOrUpdateAsync(tenant, new() { Name = "A", Code = "1" });
        // Same tenant and name, so the first project is updated rather than a second one created;
        // GetOrCreate then returns it unchanged, keeping Code 2 rather than 3.
        var second = await service.CreateOrUpdateAsync(tenant, new() { Name = "A", Code = "2" });
        var found = await service.GetOrCreateAsync(tenant, new() { Name = "A", Code = "3" });
        Equal([(first.Id, "2"), (first.Id, "2")], new[] { second, found }.Select(x => (x.Id, x.Code)));
        // A null tenant does not see the tenant's project, so a separate one is created, and it is
        // the only one listed.
        var other = await service.GetOrCreateAsync(null, new() { Name = "A" });
        NotEqual(first.Id, other.Id);
        Equal(other.Id, Single((await service.GetAllListAsync()).Items).Id);
    }

    [Fact]
    public async Task UnitProjectsCarryTheirProject()
    {
        var project = await Service<ProjectInfoAppService>().CreateAsync(new() { Name = "P", StartTime = new(2024, 1, 1) });
        var service = Service<UnitProjectAppService>();
        var late = await service.CreateAsync(new() { ProjectId = project.Id, Name = "U2", Year = 2025 });
        var early = await service.CreateAsync(new() { ProjectId = project.Id, Name = "U1", Year = 2024 });
        var listed = Single((await service.GetListAsync(new() { ProjectId = project.Id, Name = "U1" })).Items);
        Equal(("P", project.StartTime), (listed.ProjectName, listed.StartTime));
        // late was created first, yet early, with year 2024, is expected first.
        Equal([early.Id, late.Id], (await service.GetAllListAsync(project.Id)).Items.Select(x => x.Id));
        // Matched by name within the project, so U1 gets Code C and keeps its id, and both results
        // still carry ProjectName P.
        var updated = await service.CreateOrUpdateAsync(null, new() { ProjectId = project.Id, Name = "U1", Code = "C" });
        var found = await service.GetOrCreateAsync(null, new() { ProjectId = project.Id, Name = "U1" });
        Equal([(early.Id, "C", "P"), (early.Id, "C", "P")], new[] { updated, found }.Select(x => (x.Id, x.Code, x.ProjectName)));
        await service.DeleteAsync(early.Id);
        await ThrowsAsync<EntityNotFoundException>(() => service.GetAsync(early.Id));
    }
}
