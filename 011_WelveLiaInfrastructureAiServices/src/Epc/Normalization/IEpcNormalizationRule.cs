/*
 * Declares one named normalization step that acts on a shared EPC context.
 */
using System.Threading;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

public interface IEpcNormalizationRule
{
    string Name { get; }
    void Apply(EpcNormalizationContext context, CancellationToken cancellationToken);
}
