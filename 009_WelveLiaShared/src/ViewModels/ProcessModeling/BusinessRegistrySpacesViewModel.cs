/*
 * Mutable record pairing a space identifier with a name that starts as an empty string, not null.
 */
using System;

namespace WelveLia.Shared.ViewModels.ProcessModeling;

public record BusinessRegistrySpacesViewModel
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public BusinessRegistrySpacesViewModel()
    {
        Name = string.Empty;
    }
}
