/*
 * Mapster mappings between user groups, their DTOs, view models, connectors and Active Directory
 * group data. Mapping a DTO onto a Group keeps the Group's Id. The SID comes from the DTO unless
 * it is empty and the target Group already has one. Groups read from Active Directory become DTOs
 * with Id 0 and an empty description.
 */
using WelveLia.ViewModels.UserGroup;
using Mapster;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.SerializationTypes;

namespace WelveLia.Mappings;

public class UserGroupProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // The SID goes through MapActiveDirectorySid, so an empty DTO SID does not wipe a stored
        // one.
        config.NewConfig<UserGroupDto, Group>()
            .Map(dest => dest.ActiveDirectorySid, src => MapActiveDirectorySid(src))
            .Ignore(dest => dest.Id);

        config.NewConfig<Group, UserGroupDto>()
            .Map(dest => dest.Id, g => g.Id)
            .Map(dest => dest.Name, g => g.Name)
            .Map(dest => dest.Description, g => g.Description)
            .Map(dest => dest.ActiveDirectorySid, g => g.ActiveDirectorySid);

        config.NewConfig<UserConnector, ConnectorDto>()
            .Map(dest => dest.Id, x => x.Id)
            .Map(dest => dest.Name, x => x.Name)
            .Map(dest => dest.Type, x => x.Type);

        // Connectors flatten to their names sorted by Name.
        config.NewConfig<UserGroupDto, UserGroupViewModel>()
                .Map(dest => dest.Connectors, src => MapConnectorNames(src)) 
                .Map(dest => dest.ConnectorType, c => c.ConnectorType);

        // Id 0 and an empty description are filled in because Active Directory data carries only a
        // name and a SID.
        config.NewConfig<ActiveDirectoryGroupData, UserGroupDto>()
                .ConstructUsing(dest => new UserGroupDto
                {
                    Id = 0,
                    Name = dest.Name,
                    Description = "",
                    ActiveDirectorySid = dest.Sid
                });
    }

    /// <summary>
    /// A null Connectors list maps to null, not to an empty list.
    /// </summary>
    List<string>? MapConnectorNames(UserGroupDto source)
    {
        var connectors = source.Connectors;

        return connectors?
            .OrderBy(x => x.Name)
            .Select(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// The target Group is read only from the current MapContext's "Destination" parameter.
    /// Example: with a DTO SID of null and a destination SID of "A", the result is "A". With a DTO
    /// SID of "B", the result is "B". Without a destination, the result is the DTO's value.
    /// </summary>
    private string? MapActiveDirectorySid(UserGroupDto source)
    {
        var context = MapContext.Current;
        var destination = context?.Parameters.GetValueOrDefault("Destination") as Group;

        if (!string.IsNullOrEmpty(source.ActiveDirectorySid) || string.IsNullOrEmpty(destination?.ActiveDirectorySid))
            return source.ActiveDirectorySid;

        return destination.ActiveDirectorySid;
    }
}
