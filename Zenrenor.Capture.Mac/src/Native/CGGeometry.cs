namespace Zenrenor.Capture.Mac.Native;

// CoreGraphics geometry in its native layout (CGFloat is a double on 64-bit macOS).
internal struct CGPoint
{
    public double X;
    public double Y;
}

internal struct CGSize
{
    public double Width;
    public double Height;
}
