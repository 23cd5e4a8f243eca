/*
 * Base record for allocation actions, whose JSON "action" property selects the bind, unbind or
 * update record during (de)serialization.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Allocation;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "action")]
[JsonDerivedType(typeof(AllocationBindMapDto), typeDiscriminator: "bind")]
[JsonDerivedType(typeof(AllocationUnbindMapDto), typeDiscriminator: "unbind")]
[JsonDerivedType(typeof(AllocationUpdateFteDto), typeDiscriminator: "update")]
public abstract record AllocationActionDto;
