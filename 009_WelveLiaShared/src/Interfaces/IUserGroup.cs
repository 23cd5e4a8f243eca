/*
 * User group contract: integer id, name and description, each settable only during initialization.
 */
namespace WelveLia.Shared.Interfaces
{
    public interface IUserGroup
    {
        public int Id { get; init; }

        public string Name { get; init; }

        public string Description { get; init; }
    }
}
