using System.Diagnostics.CodeAnalysis;
using Zenrenor.Core.Library;
using Zenrenor.Core.Captures;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The gallery's multi-select actions. Each one takes the selected captures and returns the
/// sentence the gallery shows; an action left null is not offered.
/// </summary>
public sealed class BulkOperations
{
    public Func<IReadOnlyList<CaptureRecord>, CancellationToken, Task<string>>? ApplyBatchEffect { get; init; }

    public Func<IReadOnlyList<CaptureRecord>, CancellationToken, Task<string>>? CombineIntoTemplate { get; init; }

    public Func<IReadOnlyList<CaptureRecord>, WatermarkTemplate, CancellationToken, Task<string>>? WatermarkSelection { get; init; }

    [MemberNotNullWhen(true, nameof(ApplyBatchEffect))]
    public bool CanApplyBatchEffect => ApplyBatchEffect is not null;

    [MemberNotNullWhen(true, nameof(CombineIntoTemplate))]
    public bool CanCombineIntoTemplate => CombineIntoTemplate is not null;

    [MemberNotNullWhen(true, nameof(WatermarkSelection))]
    public bool CanWatermarkSelection => WatermarkSelection is not null;
}
