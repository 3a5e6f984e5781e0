namespace MacPad.Core;

/// <summary>
/// CursorShape - host -> client only (Control). Host-rendered cursor bitmap, identified by
/// <c>shape_id</c>, with its hotspot, pixel size and display size.
/// </summary>
public sealed class CursorShape : IWireMessage
{
    public const int MaximumPngBytes = 256 * 1024;

    public uint ShapeId;
    public float HotspotX;
    public float HotspotY;
    public float Width;
    public float Height;
    /// <summary>
    /// Size, in points, the client draws <c>Png</c> into. The wire shape is
    /// <c>Width×Height</c> pixels inside the PNG; the app draws that PNG into
    /// <c>DisplayWidth×DisplayHeight</c> points.
    /// </summary>
    public float DisplayWidth;
    public float DisplayHeight;
    /// <summary>
    /// PNG bytes of the cursor image, at most <see cref="MaximumPngBytes"/> long.
    /// </summary>
    public byte[] Png;

    public static MessageType MessageType => MessageType.CursorShape;
    public static ChannelId Channel => ChannelId.Control;

    public CursorShape(
        uint shapeId, float hotspotX, float hotspotY, float width, float height,
        float displayWidth, float displayHeight, byte[] png)
    {
        ShapeId = shapeId; HotspotX = hotspotX; HotspotY = hotspotY;
        Width = width; Height = height; DisplayWidth = displayWidth; DisplayHeight = displayHeight;
        Png = png;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(ShapeId);
        w.PutF32(HotspotX);
        w.PutF32(HotspotY);
        w.PutF32(Width);
        w.PutF32(Height);
        w.PutF32(DisplayWidth);
        w.PutF32(DisplayHeight);
        w.PutVarData32(Png);
    }

    public static CursorShape Decode(ByteReader r)
    {
        uint shapeId = r.GetU32();
        float hx = r.GetF32();
        float hy = r.GetF32();
        float w = r.GetF32();
        float h = r.GetF32();
        float dw = r.GetF32();
        float dh = r.GetF32();
        byte[] png = r.GetVarData32();
        if (png.Length > MaximumPngBytes)
            throw WireException.Invalid("cursor image too large");
        return new CursorShape(shapeId, hx, hy, w, h, dw, dh, png);
    }
}
