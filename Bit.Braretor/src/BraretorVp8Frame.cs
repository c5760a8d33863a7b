namespace Bit.Braretor;

/// <summary>
/// A decoded VP8 frame held as planar buffers with macroblock-aligned (16) strides. Bytes are
/// row-major (x + y*stride).
/// </summary>
internal sealed class BraretorVp8Frame
{
	public BraretorVp8Frame(int width, int height)
	{
		Width = width;
		Height = height;
		// Rounds up to whole 16-pixel macroblocks, e.g. width 17 gives MbWidth 2 and YStride 32.
		MbWidth = (width + 15) >> 4;
		MbHeight = (height + 15) >> 4;
		YStride = MbWidth * 16;
		// Chroma planes are half resolution, so each macroblock holds 8x8 samples of U and V.
		UVStride = MbWidth * 8;
		Y = new byte[YStride * MbHeight * 16];
		U = new byte[UVStride * MbHeight * 8];
		V = new byte[UVStride * MbHeight * 8];
	}

	public int Width { get; }
	public int Height { get; }
	public int MbWidth { get; }
	public int MbHeight { get; }
	public byte[] Y { get; }
	public byte[] U { get; }
	public byte[] V { get; }
	public int YStride { get; }
	public int UVStride { get; }
}
