/*
 * Hosts the project services as a minimal web API over a SQLite database named by the Default
 * connection string. Startup registers the context and repositories per scope and the app services
 * per resolution, and creates the schema once. It then adds a middleware that turns not-found and
 * authorization failures into 404 and 403 replies carrying the exception message. List endpoints
 * bind their filters from the query string, and every other route is bound by method name through
 * reflection.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;
using Zalvotia.Ics.ProjectManagement.Projects;
using Zalvotia.Ics.ProjectManagement.Projects.Dtos;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<ProjectManagementDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
// CurrentTenant can be a singleton because its value lives in a static AsyncLocal, so each async
// flow sees its own tenant.
builder.Services.AddSingleton<ICurrentTenant, CurrentTenant>()
    .AddScoped<IProjectInfoRepository, EfCoreProjectInfoRepository>().AddScoped<IUnitProjectRepository, EfCoreUnitProjectRepository>()
    .AddTransient(Create<ProjectInfoAppService>).AddTransient(Create<UnitProjectAppService>);

var app = builder.Build();
using (var scope = app.Services.CreateScope()) scope.ServiceProvider.GetRequiredService<ProjectManagementDbContext>().Database.EnsureCreated();

app.Use(async (context, next) =>
{
    try { await next(); }
    catch (Exception exception) when (exception is AbpAuthorizationException or EntityNotFoundException)
    {
        context.Response.StatusCode = exception is EntityNotFoundException ? 404 : 403;
        await context.Response.WriteAsync(exception.Message);
    }
});

app.MapGet("/api/app/project-info", (HttpRequest request, ProjectInfoAppService service) =>
    service.GetListAsync(FromQuery<ProjectInfoPagedAndSortedResultRequestDto>(request)));
Map<ProjectInfoAppService>("/api/app/project-info", ("GET", "/all-project-year-info", "GetAllProjectYearInfoAsync"));

app.MapGet("/api/app/unit-project", (HttpRequest request, UnitProjectAppService service) =>
    service.GetListAsync(FromQuery<UnitProjectPagedAndSortedResultRequestDto>(request)));
Map<UnitProjectAppService>("/api/app/unit-project");

app.Run();

// Each tuple is verb, route suffix and method name; GetMethod searches public methods by name, so
// an overloaded name throws AmbiguousMatchException, and the target factory resolves TService from
// the request's services on every call.
void Map<TService>(string path, params (string, string, string)[] routes)
{
    (string, string, string)[] shared = [("GET", "/{id}", "GetAsync"), ("POST", "", "CreateAsync"), ("PUT", "/{id}", "UpdateAsync"),
        ("DELETE", "/{id}", "DeleteAsync"), ("GET", "/all-list", "GetAllListAsync"), ("POST", "/or-update", "CreateOrUpdateAsync"), ("POST", "/or-create", "GetOrCreateAsync")];
    foreach (var (verb, pattern, method) in shared.Concat(routes))
        app.MapMethods(path + pattern, [verb], RequestDelegateFactory.Create(
            typeof(TService).GetMethod(method), context => context.RequestServices.GetRequiredService<TService>()).RequestDelegate);
}

// Query keys become configuration keys, so ?Name=lph&SkipCount=1 binds Name "lph" and SkipCount 1;
// a repeated key is joined with commas, and an empty query makes Get return null, so new T()
// supplies defaults such as MaxResultCount 10.
static T FromQuery<T>(HttpRequest request) where T : new() =>
    new ConfigurationBuilder().AddInMemoryCollection(request.Query.ToDictionary(pair => pair.Key, pair => (string)pair.Value)).Build().Get<T>() ?? new T();

static TService Create<TService>(IServiceProvider provider) where TService : ApplicationService
{
    var service = ActivatorUtilities.CreateInstance<TService>(provider);
    // ApplicationService reads the tenant and configuration through this provider, so without this
    // assignment those accessors throw.
    service.ServiceProvider = provider;
    return service;
}
