/*
 * Contract for records that carry a name, SID, parent group name and distinguished name, all as
 * settable strings.
 */
namespace WelveLia.SerializationTypes;

public interface IActiveDirectoryData
{
    string Name { get; set; }

    string Sid { get; set; }

    string ParentGroupName { get; set; }

    //ActiveDirectoryGroup.Group: Part of DistinguishedName template
    string DistinguishedName { get; set; }
}
