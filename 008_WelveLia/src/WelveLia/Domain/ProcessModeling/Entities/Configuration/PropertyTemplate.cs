using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

/// <summary>
/// Property template for nodes, elements and connectors, with its own share list and access
/// requests.
/// </summary>
public class PropertyTemplate
    : AuditableEntity<int>, IResource<int, Guid>, ICachedResource,
        IShareable<PropertyTemplateShare, PropertyTemplateAccessRequest>, IShareToUser
{
    [Required]
    [MinLength(1)]
    public string Name { get; set; }

    [Required]
    [MinLength(1)]
    [ResourceName]
    public string DisplayName { get; set; }

    /// <summary>
    /// Value and Options start as empty strings, not null.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    public string Options { get; set; } = string.Empty;

    public List<ValueTemplate> Values { get; set; }

    [Obsolete("Перешли на DataSetPropertyTemplate")]
    public int? QueryTemplateId { get; set; }

    public QueryTemplate QueryTemplate { get; set; }

    public string Formula { get; set; }

    public string Comment { get; set; }

    public bool DefaultProperty { get; set; } = false;

    public bool IsPublic { get; set; } = false;

    public bool Visible { get; set; } = true;

    /// <summary>
    /// Распространить на производные процессы
    /// </summary>
    public bool CascadeInChildProcess { get; set; } = false;

    public bool IsMulti { get; set; }

    public int Order { get; set; }

    /// <summary>
    /// Указывает проецируется ли значение вышестоящих процессов в настоящий
    /// </summary>
    public bool IsInheritance { get; set; } = false;

    /// <summary>
    /// Приоритет свойства, используется для вычисления значений,
    /// если значения разных проекций пересекаются, то больший приоритет применится автоматически, а меньший нет.
    /// В случае одинакового приоритета у нескольких свойств, значением будет то, на которое не ссылаются другие свойства через формулы.
    /// Следует избегать одинакового приоритета. 
    /// </summary>
    public int Priority { get; set; }

    public bool IsRequired { get; set; }


    /// <summary>
    /// Типы значений: текст, дата, число, формула  
    /// </summary>
    [Obsolete("Перешли на PropertyTemplateGroupId. Через несколько миграций можно нахер грохнуть")]
    public PropertyGroup PropertyGroupId { get; set; }

    // У системных свойст DefaultProperty = true, Visible =  false
    public bool IsSystem => !Visible && DefaultProperty;

    // Свойство активно
    public bool IsActive => IsSystem || Visible;


    public PropertyType Type { get; set; }

    /// <summary>
    /// TypeId is the key behind Type.
    /// </summary>
    public int TypeId { get; set; }

    public List<NodeTemplate> NodeTemplates { get; set; }

    /// <summary>
    /// Ссылка на свойство
    /// </summary>
    public int? ParentValueTemplateId { get; set; } = null;

    /// <summary>
    /// Not nullable: if left unset it is Guid.Empty, not "no group".
    /// </summary>
    public Guid PropertyTemplateGroupId { get; set; }

    public PropertyTemplateGroup PropertyTemplateGroup { get; set; }

    public ValueTemplate ParentValueTemplate { get; set; }

    public OrgStructTemplate OrgStructureTemplate { get; set; }

    public DataSetPropertyTemplate DataSetPropertyTemplate { get; set; }

    public List<NotationElement> NotationElements { get; set; }

    /// <summary>
    /// Shares and AccessRequests start empty and are init-only, so they are changed in place, never
    /// replaced.
    /// </summary>
    public List<PropertyTemplateShare> Shares { get; init; } = [];

    public List<PropertyTemplateAccessRequest> AccessRequests { get; init; } = [];

    /// <summary>
    /// Builds a request but does not add it to AccessRequests; the caller must attach or save it.
    /// Id is read at call time, so call this once the template has its key.
    /// </summary>
    public PropertyTemplateAccessRequest CreateNewRequest(string requestBy, string comment = null)
    {
        return new PropertyTemplateAccessRequest
        {
            PropertyTemplateId = Id,
            RequestedBy = requestBy,
            Comment = comment
        };
    }

    /// <summary>
    /// Owner share where the same user grants and receives access.
    /// </summary>
    public void ShareSelfAsOwner(string userId) =>
        ShareTo(userId, userId, AccessRole.Owner);

    /// <summary>
    /// Appends without checking for an existing share, so sharing twice to the same user adds a
    /// second entry. Id is copied now, as in CreateNewRequest.
    /// </summary>
    public void ShareTo(string sharedBy, string sharedTo, AccessRole role)
    {
        Shares.Add(new PropertyTemplateShare
        {
            PropertyTemplateId = Id,
            Role = role,
            SharedBy = sharedBy,
            SharedTo = sharedTo
        });
    }
}
