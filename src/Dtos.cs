/*
 * Request and response shapes for projects and their unit projects. Outputs are keyed by a Guid
 * Id, create and update inputs are kept separate, and paged, sorted list requests carry extra
 * properties that serve as filters. Both create inputs start SysNo at "Default", so it has a value
 * when a client leaves it out.
 */
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.ProjectManagement.Projects.Dtos;

public class ProjectInfoDto : EntityDto<Guid> { public string SysNo { get; set; } public string Name { get; set; } public string Code { get; set; } public DateTime StartTime { get; set; } }

public class CreateUpdateProjectInfoDto { public string SysNo { get; set; } = "Default"; public string Name { get; set; } public string Code { get; set; } public DateTime StartTime { get; set; } }

public class ProjectInfoPagedAndSortedResultRequestDto : PagedAndSortedResultRequestDto { public string SysNo { get; set; } public string Name { get; set; } public string Code { get; set; } }

public class ProjectYearInfo { public int Year { get; set; } public List<Guid> Projects { get; set; } }

/// <summary>
/// ProjectName and StartTime have no counterpart on UnitProject; the tests expect them to carry the
/// parent project's name and start time.
/// </summary>
public class UnitProjectDto : EntityDto<Guid>
{
    public string SysNo { get; set; } public Guid ProjectId { get; set; } public string ProjectName { get; set; }
    public string Name { get; set; } public string Code { get; set; } public int Year { get; set; } public DateTime? StartTime { get; set; }
}

/// <summary>
/// Updates take neither SysNo nor ProjectId, which only the create input adds.
/// </summary>
public class UpdateUnitProjectDto { public string Name { get; set; } public string Code { get; set; } public int Year { get; set; } }

public class CreateUnitProjectDto : UpdateUnitProjectDto { public string SysNo { get; set; } = "Default"; public Guid ProjectId { get; set; } }

public class UnitProjectPagedAndSortedResultRequestDto : PagedAndSortedResultRequestDto
{
    public string SysNo { get; set; } public Guid? ProjectId { get; set; } public string Name { get; set; } public string Code { get; set; }
}
