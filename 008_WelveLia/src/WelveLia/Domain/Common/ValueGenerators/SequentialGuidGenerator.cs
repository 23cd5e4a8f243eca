using MassTransit;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ValueGeneration;

namespace WelveLia.Domain.Common.ValueGenerators;

/// <summary>Client-side key generator: time-ordered ids (NewId, as BaseEntity), so new rows append to the key index.</summary>
public class SequentialGuidGenerator : ValueGenerator<Guid>
{
    public override bool GeneratesTemporaryValues => false;
    public override Guid Next(EntityEntry entry) => NewId.NextSequentialGuid();
}
