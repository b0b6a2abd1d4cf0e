/*
 * Bundles a surface number with an optional physical region, scroll edge and failure message.
 */
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Captures;

namespace Zenrenor.App.Views;

internal sealed record CoordinatedOutcome(int Surface, PhysicalRect? Region, ScrollEdge? Edge, string? Failure);
