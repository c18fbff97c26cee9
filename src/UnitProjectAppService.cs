/*
 * Exposes create, read, update and delete operations for unit projects, with per-system permission
 * names and project details filled into the output. Create, update and delete first check a
 * permission whose name has the unit project's SysNo appended, unless SysNo is "Default". Output
 * DTOs are filled from the project info repository using each unit's ProjectId. Two tenant-scoped
 * helpers look up a unit by project and name, then either create it, update it or return it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zalvotia.Ics.ProjectManagement.Projects.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.ProjectManagement.Projects
{
    public class UnitProjectAppService :
        CrudAppService<
            UnitProject,
            UnitProjectDto,
            Guid,
            UnitProjectPagedAndSortedResultRequestDto,
            CreateUnitProjectDto,
            UpdateUnitProjectDto>, IUnitProjectAppService
    {
        private readonly IUnitProjectRepository _repository;
        private readonly IProjectInfoRepository _projectInfoRepository;
        /// <summary>
        /// These are the default permission names. The create, update and delete methods replace
        /// them with a name carrying a SysNo suffix before the policy check runs.
        /// </summary>
        protected override string CreatePolicyName { get; set; } = $"ProjectManagement.UnitProject.Create";
        protected override string UpdatePolicyName { get; set; } = $"ProjectManagement.UnitProject.Update";
        protected override string DeletePolicyName { get; set; } = $"ProjectManagement.UnitProject.Delete";

        public UnitProjectAppService(IUnitProjectRepository repository, IProjectInfoRepository projectInfoRepository)
            : base(repository)
        {
            _repository = repository;
            _projectInfoRepository = projectInfoRepository;
        }
        /// <summary>
        /// Filters that are blank or have no value are skipped. SysNo and ProjectId must match
        /// exactly, while Name and Code match as substrings.
        /// </summary>
        protected override async Task<IQueryable<UnitProject>> CreateFilteredQueryAsync(UnitProjectPagedAndSortedResultRequestDto input)
        {
            return (await base.CreateFilteredQueryAsync(input))
                .WhereIf(!string.IsNullOrEmpty(input.SysNo), x => x.SysNo == input.SysNo)
                .WhereIf(input.ProjectId.HasValue, x => x.ProjectId == input.ProjectId)
                .WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name))
                .WhereIf(!input.Code.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Code))
                ;
        }
        public override async Task<UnitProjectDto> CreateAsync(CreateUnitProjectDto input)
        {
            // The name must be set before base.CreateAsync runs, because that call checks
            // CreatePolicyName. For example, SysNo "A1" requires
            // "ProjectManagement.UnitProject.Create.A1".
            if (input.SysNo != "Default")
            {
                CreatePolicyName = $"ProjectManagement.UnitProject.Create.{input.SysNo}";
            }
            return await base.CreateAsync(input);
        }

        public override async Task<UnitProjectDto> UpdateAsync(Guid id, UpdateUnitProjectDto input)
        {
            // The entity is loaded before the policy check so that the permission follows the
            // stored SysNo, not a value taken from the input.
            var entity = await GetEntityByIdAsync(id);
            if (entity.SysNo != "Default")
            {
                UpdatePolicyName = $"ProjectManagement.UnitProject.Update.{entity.SysNo}";
            }
            await CheckPolicyAsync(UpdatePolicyName);
            await MapToEntityAsync(input, entity);
            // The true argument saves the change immediately, before the result is mapped.
            await Repository.UpdateAsync(entity, true);
            return await MapToGetOutputDtoAsync(entity);
        }
        public override async Task DeleteAsync(Guid id)
        {
            // As in update, the stored SysNo chooses which delete permission is checked.
            var p = await GetEntityByIdAsync(id);
            if (p.SysNo != "Default")
            {
                DeletePolicyName = $"ProjectManagement.UnitProject.Delete.{p.SysNo}";
            }
            await CheckPolicyAsync(DeletePolicyName);
            await DeleteByIdAsync(id);
        }

        protected override async Task<UnitProjectDto> MapToGetOutputDtoAsync(UnitProject entity)
        {
            // ABP's GetAsync throws if no project info has this ProjectId. Unlike the list mapping
            // below, only ProjectName is copied here.
            var info = await _projectInfoRepository.GetAsync(entity.ProjectId);
            var dto = await base.MapToGetOutputDtoAsync(entity);
            dto.ProjectName = info.Name;
            return dto;
        }

        protected override async Task<List<UnitProjectDto>> MapToGetListOutputDtosAsync(List<UnitProject> entities)
        {
            // All project infos are loaded once without details and matched in memory. DTOs whose
            // ProjectId has no match keep an empty ProjectName and StartTime.
            var infos = await _projectInfoRepository.GetListAsync(false);
            var dtos = await base.MapToGetListOutputDtosAsync(entities);
            foreach (var dto in dtos)
            {
                var info = infos.FirstOrDefault(x => x.Id == dto.ProjectId);
                if (info != null)
                {
                    dto.ProjectName = info.Name;
                    dto.StartTime = info.StartTime;
                }
            }
            return dtos;
        }

        /// <summary>
        /// When sysNo is null or empty, the SysNo filter is dropped and every system is listed.
        /// </summary>
        public virtual async Task<ListResultDto<UnitProjectDto>> GetAllListAsync(Guid? projectId = null, string sysNo = "Default")
        {
            var result = await _repository.GetQueryableAsync();
            result = result
                .WhereIf(!string.IsNullOrEmpty(sysNo), x => x.SysNo == sysNo)
                .WhereIf(projectId.HasValue, x => x.ProjectId == projectId);
            var entities = await _repository.AsyncExecuter.ToListAsync(result);
            return new ListResultDto<UnitProjectDto>((await MapToGetListOutputDtosAsync(entities))
                .OrderBy(x => x.ProjectId).OrderBy(x => x.Year).ToList());
        }
        public virtual async Task<UnitProjectDto> CreateOrUpdateAsync(Guid? tenantId, CreateUnitProjectDto input)
        {
            using (CurrentTenant.Change(tenantId))
            {
                // This lookup matches on ProjectId and Name only, so it can find a unit with a
                // different SysNo. The update then checks that unit's stored SysNo permission.
                var info = await _repository.FindAsync(x => x.ProjectId == input.ProjectId && x.Name == input.Name);
                if (info == null)
                {
                    return await CreateAsync(input);
                }

                return await UpdateAsync(info.Id, input);
            }
        }

        public virtual async Task<UnitProjectDto> GetOrCreateAsync(Guid? tenantId, CreateUnitProjectDto input)
        {
            using (CurrentTenant.Change(tenantId))
            {
                // Unlike CreateOrUpdateAsync, the lookup also matches on SysNo. An existing unit
                // is returned through base.GetAsync, which uses the overridden single-item mapping
                // above.
                var info = await _repository.FindAsync(x =>
                    x.ProjectId == input.ProjectId && x.Name == input.Name && x.SysNo == input.SysNo);
                if (info == null)
                {
                    return await CreateAsync(input);
                }

                return await base.GetAsync(info.Id);
            }
        }
    }
}
