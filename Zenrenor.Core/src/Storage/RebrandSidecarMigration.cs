using System;
using System.Collections.Generic;
using System.IO;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Storage;

/// <summary>
/// Keeps the rebranded library's archived documents openable.
///
/// <para>
/// Every stitched capture has a <c>.snapx</c> sidecar beside its flattened image, and that sidecar's
/// <c>source</c> block names where the original frames live. Moving the library therefore leaves
/// sidecars that still point into the old tree, so each one's source path is moved to the new root.
/// </para>
/// </summary>
public static class RebrandSidecarMigration
{
    /// <summary>
    /// Rewrites every sidecar under <paramref name="root"/> recursively and returns the tally.
    /// </summary>
    public static SidecarRewrite RewriteSourcePaths(string root, string oldRoot, string newRoot) {
        // Counts are kept separately from the skipped list, so the returned tally always covers
        // every sidecar that was found.
        var updated = 0;
        var unchanged = 0;
        var skipped = new List<string>();
        if (!Directory.Exists(root)) {
            // A missing root returns an empty tally rather than throwing, so the sweep can run
            // before the library folder exists.
            return new SidecarRewrite(0, 0, skipped);
        }

        foreach (var path in Directory.EnumerateFiles(root, "*.snapx",
            SearchOption.AllDirectories)) {
            try {
                // The rewrite reports whether it changed the file; sidecars already pointing
                // outside the old root count as unchanged, not as failures.
                if (SnapxFormat.RewriteSourcePath(path, p => RebrandIndexMigration.MovePath(p, oldRoot, newRoot))) {
                    updated++;
                } else {
                    unchanged++;
                }
            } catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                or UnauthorizedAccessException) {
                // One unreadable sidecar must not stop the sweep.
                skipped.Add(path);
            }
        }
        return new SidecarRewrite(updated, unchanged, skipped);
    }
}
