/*
 * Feeds captured frames one at a time to a FrameStitcher and reports each as a PanoramicStep, with
 * the rows it added. A refusal reported by the stitcher short-circuits every offer, and the first
 * frame goes straight to Append. Later frames are compared by row hash with the previous offer,
 * then probed, and are appended only when the probe finds an alignment.
 */
using System;using System.Collections.Generic;using SkiaSharp;
namespace Zenrenor.Core.Stitching;
public sealed record PanoramicOffer(PanoramicStep Step,int NewRows,string? Message=null);
public sealed class PanoramicStitcher:IDisposable
{
    /// <summary>
    /// Holds the row hashes of the last frame offered, not the last one appended, so a frame that
    /// lost track still becomes the reference for the next duplicate check.
    /// </summary>
    private readonly FrameStitcher _stitcher; private ulong[]? _lastOffered;
    public PanoramicStitcher(StitchOptions? options=null)=>_stitcher=new(options);
    public int FrameCount=>_stitcher.FrameCount; public int OutputHeight=>_stitcher.OutputHeight;
    public IReadOnlyList<StitchSeam> Seams=>_stitcher.Seams; public string? Refusal=>_stitcher.Refusal;
    public PanoramicOffer Offer(SKBitmap bitmap){ArgumentNullException.ThrowIfNull(bitmap);using var f=StitchFrame.FromBitmap(bitmap);return Offer(f);}
    public PanoramicOffer Offer(StitchFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if(Refusal is not null)return new(PanoramicStep.Refused,0,Refusal);
        if(_stitcher.FrameCount==0)
        {
            var started=_stitcher.Append(frame);_lastOffered=frame.CopyRowHashes();
            return started.Status==StitchAppendStatus.Refused?new(PanoramicStep.Refused,0,started.Message):new(PanoramicStep.Started,started.NewRows);
        }
        // The hashes are replaced before probing, so a still screen offered repeatedly is answered
        // Unchanged without a probe.
        var previous=_lastOffered;if(previous is not null&&SameHashes(previous,frame))return new(PanoramicStep.Unchanged,0);_lastOffered=frame.CopyRowHashes();
        var alignment=_stitcher.Probe(frame);
        if(alignment is null)return _stitcher.AlreadyContains(frame)?new(PanoramicStep.AlreadyCaptured,0):new(PanoramicStep.LostTrack,0,"The view moved more than one screen at once. Scroll back up a little and continue.");
        var result=_stitcher.Append(frame);
        // Any status not listed here is reported as LostTrack, carrying the stitcher's message.
        return result.Status switch{StitchAppendStatus.Appended=>new(PanoramicStep.Appended,result.NewRows),StitchAppendStatus.NoNewContent=>new(PanoramicStep.Unchanged,0),StitchAppendStatus.Refused=>new(PanoramicStep.Refused,0,result.Message),_=>new(PanoramicStep.LostTrack,0,result.Message)};
    }
    public SKBitmap? Build(out string? message)=>_stitcher.Build(out message);
    public void Dispose()=>_stitcher.Dispose();
    private static bool SameHashes(ulong[] previous,StitchFrame frame){if(previous.Length!=frame.Height)return false;for(var y=0;y<previous.Length;y++)if(previous[y]!=frame.GetRowHash(y))return false;return true;}
}
