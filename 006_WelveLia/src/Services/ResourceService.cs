/*
 * Answers two lookup queries about access-control resources: which operation modifiers each
 * resource type allows, and which values a resource attribute may take. Modifier data comes from a
 * static table keyed by resource type. Attribute values come from the users service, a fixed pair,
 * or groups and roles read without tracking from the database context.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.Core.Resources.Resources;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Resources;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;


namespace WelveLia.Services;

/// <summary>
/// Service class for resource
/// </summary>
public class ResourceService : IResourceService
{
    #region fields
    private readonly PSDatabaseContext _db;
    private readonly IUsersService _usersService;
    [Obsolete]
    public static readonly List<ResourceType> ContainsResource = [ResourceType.User, ResourceType.Role, ResourceType.Group];
    [Obsolete]
    public static readonly Dictionary<ResourceType, List<AllowOperationType>> ResourceModifiers = new()
            {
                {ResourceType.User, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.Group, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.Role, [AllowOperationType.Modifier, AllowOperationType.Any]},
                {ResourceType.Solution, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.Repository, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.Protocol, [AllowOperationType.Any]},
                {ResourceType.MinerMember, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.MinerProject, [AllowOperationType.Any, AllowOperationType.Modifier]},
                {ResourceType.MinerProjectActivity, [AllowOperationType.Any, AllowOperationType.Modifier]}
            };
    #endregion fields

    #region ctor
    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceService" /> class
    /// </summary>
    public ResourceService(PSDatabaseContext db
        , IUsersService usersService)
    {
        this._db = db;
        this._usersService = usersService;
    }
    #endregion ctor

    #region methods

    public Dictionary<int, string> GetModifiersForResources(int? resourceType)
    {
        Dictionary<int, string> result = new();

        // With no type given, every table entry is returned, keyed by the enum's integer value.
        if (resourceType is null)
        {
            foreach (KeyValuePair<ResourceType, List<AllowOperationType>> item in ResourceModifiers)
            {
                // Names are joined with no separator, so User's value is the description-or-name
                // of Any followed directly by that of Modifier.
                result[(int)item.Key] = string.Concat(item.Value.Select(x => x.GetEnumDescriptionOrName()));
            }
        }
        else
        {
            // The cast accepts any integer, but a number that is not a key in the table makes the
            // indexer throw KeyNotFoundException.
            result[resourceType.Value] = string.Concat(ResourceModifiers[(ResourceType)resourceType.Value].Select(x => x.GetEnumDescriptionOrName()));
        }

        return result;
    }

    /// <summary>
    /// retrieve Resource Attribute By <paramref name="option"/>
    /// </summary>
    /// <param name="option"></param>
    /// <returns></returns>
    public async Task<ResourceAttribute[]> GetResourceAttribute(Option option, CancellationToken cancellationToken)
    {
        Dictionary<string, string> dictUsers = await _usersService.GetUserNamesByIdsDictionary();
        // Only the names are used; each becomes both the title and the value of one attribute.
        IEnumerable<string> users = dictUsers.Select(x => x.Value);

        ResourceAttribute[] result = [];
        // Lowercasing makes "User" and "USER" match; any other resource type returns an empty
        // array.
        if (option.ResourceType.ToLower() == "user")
        {
            // Unknown attribute names give an empty array; group and role entries pair a name
            // title with the id as a string, and the role named Admin is left out.
            result = option.ResourceAttribute switch
            {
                "UserName" => users.Select(x => new ResourceAttribute(x, x)).ToArray(),
                "UserLicenseRelationship.UserLicense.LicenseType" => [new ResourceAttribute("Base", "Analyst"), new ResourceAttribute("Pro", "Professional")],
                "UserGroup" => await _db.Groups.AsNoTracking().Select(g => new ResourceAttribute(g.Name, g.Id.ToString())).ToArrayAsync(cancellationToken),
                "UserRole" => await _db.Roles.AsNoTracking().Where(x => x.Name != "Admin").Select(g => new ResourceAttribute(g.Name, g.Id.ToString())).ToArrayAsync(cancellationToken),
                _ => []
            };
        }

        // Sorting by title puts the license pair in Base, Pro order.
        return result.OrderBy(x => x.Title).ToArray();
    }

    #endregion methods
}
