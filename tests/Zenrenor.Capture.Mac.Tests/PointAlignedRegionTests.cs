using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Mac.Tests;

public class PointAlignedRegionTests
{
    [Fact]
    public void At_scale_two_the_grab_widens_outward_to_whole_points()
    {
        // At scale two the edges round outward to even pixels. 101→100 and right 203→204 gives
        // width 104; 51→50 and bottom 101→102 gives height 52. The offsets (1,1) locate the
        // selection inside the grab.
        var aligned = PointAlignedRegion.For(new PhysicalRect(101, 51, 102, 50), 2);

        Assert.Equal(new PhysicalRect(100, 50, 104, 52), aligned.Grab);
        Assert.Equal((1, 1), (aligned.OffsetX, aligned.OffsetY));
    }

    [Fact]
    public void At_scale_one_the_selection_is_grabbed_as_it_is()
    {
        var region = new PhysicalRect(101, 51, 7, 9);

        Assert.Equal(region, PointAlignedRegion.For(region, 1).Grab);
    }

    [Fact]
    public void The_grab_is_clamped_to_the_display()
    {
        // The display starts at x 101, so the widened 100 is pulled back to 101 even though it is
        // then off a point boundary.
        var aligned = PointAlignedRegion.For(new PhysicalRect(101, 0, 10, 10), 2, new PhysicalRect(101, 0, 400, 400));

        Assert.Equal(101, aligned.Grab.X);
    }

    [Fact]
    public void The_display_clamp_never_cuts_into_the_selection()
    {
        // The selection's right edge, 210, lies past the display's 200. The selection wins, so the
        // grab still ends at 210.
        var region = new PhysicalRect(150, 0, 60, 10);

        var aligned = PointAlignedRegion.For(region, 2, new PhysicalRect(0, 0, 200, 200));

        Assert.Equal(region.Right, aligned.Grab.Right);
    }

    [Fact]
    public void Cutting_keeps_the_selected_pixels_and_rewrites_the_size()
    {
        // The grab is (0,0,4,4) with offsets (1,1). Red at grab (1,1) becomes cut (0,0), and the
        // metadata shrinks to 2×2.
        var aligned = PointAlignedRegion.For(new PhysicalRect(1, 1, 2, 2), 2);
        var grabbed = new SKBitmap(4, 4);
        grabbed.Erase(SKColors.Black);
        grabbed.SetPixel(1, 1, SKColors.Red);
        var metadata = new CaptureMetadata { CreatedUtc = DateTimeOffset.UtcNow, Mode = CaptureMode.Region, Width = 4, Height = 4 };

        using var cut = aligned.CutFrom(CaptureResult.Ok(grabbed, metadata));

        Assert.Equal(SKColors.Red, cut.Bitmap!.GetPixel(0, 0));
        Assert.Equal((2, 2), (cut.Metadata!.Width, cut.Metadata.Height));
    }

    [Fact]
    public void A_picture_that_misses_the_selection_fails_instead_of_cropping()
    {
        // The grab claims 20×20 but the picture is only 4×4, so the selection at (10,10) falls
        // outside it. This fails rather than returning a partial crop.
        var aligned = new PointAlignedRegion(new PhysicalRect(10, 10, 2, 2), new PhysicalRect(0, 0, 20, 20));
        var metadata = new CaptureMetadata { CreatedUtc = DateTimeOffset.UtcNow, Mode = CaptureMode.Region, Width = 4, Height = 4 };

        using var cut = aligned.CutFrom(CaptureResult.Ok(new SKBitmap(4, 4), metadata));

        Assert.Equal(CaptureFailure.Unknown, cut.Failure);
    }
}
