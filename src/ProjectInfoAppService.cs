/*
 * Serves project records through ABP's generic CRUD service, adding query filters, per-system
 * permission names, a grouping by start year, and tenant-scoped upsert helpers. Create, update and
 * delete pick a policy name from a SysNo: any value other than "Default" is appended to the base
 * policy name before the permission check runs. The list, upsert and get-or-create helpers read
 * the repository directly but write through the CRUD methods, so those permission checks still
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.ProjectManagement.Projects.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.ProjectManagement.Projects;

public class ProjectInfoAppService :
    CrudAppService<
        ProjectInfo,
        ProjectInfoDto,
        Guid,
        ProjectInfoPagedAndSortedResultRequestDto,
        CreateUpdateProjectInfoDto,
        CreateUpdateProjectInfoDto>,
    IProjectInfoAppService
{
    protected override string CreatePolicyName { get; set; } = "ProjectManagement.ProjectInfo.Create";

    protected override string UpdatePolicyName { get; set; } = "ProjectManagement.ProjectInfo.Update";

    protected override string DeletePolicyName { get; set; } = "ProjectManagement.ProjectInfo.Delete";

    private readonly IProjectInfoRepository _repository;

    public ProjectInfoAppService(IProjectInfoRepository repository)
        : base(repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Each filter is applied only when its input is given. SysNo must match exactly, while Name
    /// and Code match as substrings. A blank Name or Code leaves that field unfiltered.
    /// </summary>
    protected override async Task<IQueryable<ProjectInfo>> CreateFilteredQueryAsync(ProjectInfoPagedAndSortedResultRequestDto input)
    {
        return (await base.CreateFilteredQueryAsync(input))
             .WhereIf(!string.IsNullOrEmpty(input.SysNo), x => x.SysNo == input.SysNo)
             .WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name))
             .WhereIf(!input.Code.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Code))
            ;
    }

    public override Task<ProjectInfoDto> CreateAsync(CreateUpdateProjectInfoDto input)
    {
        // For example, SysNo "Hr" yields "ProjectManagement.ProjectInfo.Create.Hr", which
        // base.CreateAsync then checks. The assignment changes the property on this service
        // instance, so the value remains for later calls on the same instance.
        if (input.SysNo != "Default")
        {
            this.CreatePolicyName = $"ProjectManagement.ProjectInfo.Create.{input.SysNo}";
        }
        return base.CreateAsync(input);
    }
    public override async Task<ProjectInfoDto> UpdateAsync(Guid id, CreateUpdateProjectInfoDto input)
    {
        // The policy is chosen from the stored entity's SysNo, not the input's. A record whose
        // input names another system is therefore checked against its current system. The check
        // runs before mapping, so a denied call leaves the entity untouched.
        var entity = await GetEntityByIdAsync(id);

        if (entity.SysNo != "Default")
        {
            this.UpdatePolicyName = $"ProjectManagement.ProjectInfo.Update.{entity.SysNo}";
        };
        await CheckPolicyAsync(UpdatePolicyName);

        await MapToEntityAsync(input, entity);

        await Repository.UpdateAsync(entity, autoSave: true);
        return await MapToGetOutputDtoAsync(entity);
    }

    public override async Task DeleteAsync(Guid id)
    {
        var project = await GetEntityByIdAsync(id);
        if (project.SysNo != "Default")
        {
            this.DeletePolicyName = $"ProjectManagement.ProjectInfo.Delete.{project.SysNo}";
        }
        await CheckPolicyAsync(DeletePolicyName);
        await this.DeleteByIdAsync(id);
    }


    /// <summary>
    /// With no argument, only records whose SysNo is "Default" are returned, unpaged.
    /// </summary>
    public virtual async Task<ListResultDto<ProjectInfoDto>> GetAllListAsync(string sysNo = "Default")
    {
        var projects = await _repository.GetListAsync(x => x.SysNo == sysNo);
        return new ListResultDto<ProjectInfoDto>(
            await MapToGetListOutputDtosAsync(projects)
        );
    }

    public virtual async Task<List<ProjectYearInfo>> GetAllProjectYearInfoAsync()
    {
        // Groups every project by the year of StartTime. For example, two projects starting in
        // 2021 give one entry for 2021 holding both ids.
        var projectsList = (from p in await _repository.GetListAsync()
                            group p by p.StartTime.Year into g
                            select g).Distinct().ToList();

        var retList = new List<ProjectYearInfo>();
        foreach (var item in projectsList)
        {
            var model = new ProjectYearInfo();
            model.Year = item.Key;
            model.Projects = item.Select(p => p.Id).ToList();

            retList.Add(model);
        }
        return retList;
    }

    public virtual async Task<ProjectInfoDto> CreateOrUpdateAsync(Guid? tenantId, CreateUpdateProjectInfoDto input)
    {
        using (CurrentTenant.Change(tenantId))
        {
            // Matches on Name alone within the tenant, unlike GetOrCreateAsync, which also matches
            // SysNo. A found record is updated under the policy of its stored SysNo.
            var result = await _repository.FindAsync(x => x.Name == input.Name);
            if (result == null)
            {
                return await CreateAsync(input);
            }
            else
            {
                return await UpdateAsync(result.Id, input);
            }
        }
    }

    public virtual async Task<ProjectInfoDto> GetOrCreateAsync(Guid? tenantId, CreateUpdateProjectInfoDto input)
    {
        // The tenant scope wraps both the lookup and the create, so a new record is created under
        // tenantId.
        using (CurrentTenant.Change(tenantId))
        {
            var result = await _repository.FindAsync(x => x.Name == input.Name&&x.SysNo==input.SysNo);
            if (result == null)
            {
                return await CreateAsync(input);
            }
            else
            {
                return await GetAsync(result.Id);
            }
        }
    }

}
