/*
 * Stores a byte payload under a Guid id; both must be supplied when the object is created and
 * cannot change afterwards.
 */
namespace WelveLia.Domain.ProcessModeling.Entities;

public class BinaryData
{
    public required Guid Id { get; init; }

    public required byte[] Data { get; init; } = [];
}
