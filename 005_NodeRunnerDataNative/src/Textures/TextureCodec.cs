/*
 * Converts tightly packed RGBA8 images to and from GPU texture layouts. Encode builds a mip chain
 * by repeatedly halving the image and writes each level back to back into one buffer. Uncompressed
 * formats go texel by texel through EncodePixel, and block formats go in 4x4 blocks, one block row
 * per parallel task. BC1–BC3 colour takes endpoints from the principal axis of the block's colours
 * and may refine them by least squares; BC4, BC5 and BC3 alpha try two endpoint pairs; BC7 writes
 * only mode 6. Decode returns only the first level and rejects BC7.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Threading.Tasks;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

public static class TextureCodec
{

	/// <summary>
	/// Interpolation weights out of 64 for the sixteen 4-bit BC7 indices. The table is symmetric
	/// (weight[15 - i] = 64 - weight[i]), which is what lets EncodeBc7 swap endpoints by mirroring
	/// indices.
	/// </summary>
	static readonly int[] Bc7Weights = { 0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64 };

	public static byte[] Encode(byte[] rgba, int width, int height, TextureFormat format, int levels)
	{
		// The input must be four bytes per texel with no row padding.
		if (rgba.Length != width * height * 4)
			throw new ArgumentException("Image size does not match.", nameof(rgba));

		// Each level's slice pitch is added up so every level fits in one array with no gaps
		// between levels.
		int capacity = 0;
		for (int level = 0; level < levels; level++)
			capacity += TextureLayout.Pitch(format, width >> level, height >> level).SlicePitch;
		byte[] output = new byte[capacity];

		int at = 0;
		// The caller's array is only read; each halving step allocates a new array.
		byte[] pixels = rgba;
		int w = width;
		int h = height;
		for (int level = 0; level < levels; level++)
		{
			int size = TextureLayout.Pitch(format, w, h).SlicePitch;
			EncodeLevel(pixels, w, h, format, output, at);
			at += size;
			// The last level is never halved, since nothing would consume the result.
			if (level + 1 < levels)
				(pixels, w, h) = Half(pixels, w, h);
		}
		return output;
	}

	/// <summary>
	/// Only BC7 lacks a decoder here, so any other format value passes this check.
	/// </summary>
	public static bool CanDecode(TextureFormat format) => format is not TextureFormat.Bc7;

	/// <summary>
	/// The first level as tightly packed RGBA texels, four bytes each. Blocks or texels the data
	/// stops short of stay transparent black.
	/// </summary>
	public static byte[] Decode(TextureData texture)
	{
		int w = texture.Width, h = texture.Height;
		var format = texture.Format;
		byte[] rgba = new byte[w * h * 4];
		// Uncompressed texels are decoded one at a time, and each one reads its own offset in the
		// data.
		if (!TextureLayout.IsBlockCompressed(format))
		{
			for (int i = 0; i < w * h; i++)
				DecodePixel(format, texture.Data, i, rgba.AsSpan(i * 4, 4));
			return rgba;
		}
		if (!CanDecode(format))
			throw new NotSupportedException($"{format} cannot be decoded.");

		// BC1 and BC4 carry one 8-byte half per block; the other formats carry two halves, 16
		// bytes in all.
		int blockBytes = format is TextureFormat.Bc1 or TextureFormat.Bc4 ? 8 : 16;
		// Block counts round up, so a width of 5 needs 2 block columns.
		int bw = (w + 3) / 4;
		int bh = (h + 3) / 4;
		Span<byte> block = stackalloc byte[64];
		for (int by = 0; by < bh; by++)
			for (int bx = 0; bx < bw; bx++)
			{
				int at = (by * bw + bx) * blockBytes;
				if (at + blockBytes > texture.Data.Length)
					return rgba;
				ReadOnlySpan<byte> b = texture.Data.AsSpan(at, blockBytes);
				// Each block starts as opaque black. Formats with no alpha therefore decode with
				// alpha 255, and BC4 and BC5 leave their unused channels at 0.
				block.Clear();
				for (int i = 0; i < 16; i++)
					block[i * 4 + 3] = 255;
				switch (format)
				{
					case TextureFormat.Bc1:
						DecodeColor(b, block, threeColor: true);
						break;
					case TextureFormat.Bc2:
					{
						// BC2 keeps one 4-bit alpha per texel, lowest nibble first. Multiplying by
						// 17 maps 15 to 255.
						ulong alpha = BinaryPrimitives.ReadUInt64LittleEndian(b);
						// The colour half of BC2 and BC3 always decodes in four-colour mode, with
						// no transparent index.
						DecodeColor(b[8..], block, threeColor: false);
						for (int i = 0; i < 16; i++)
							block[i * 4 + 3] = (byte)(((alpha >> (4 * i)) & 15) * 17);
						break;
					}
					case TextureFormat.Bc3:
						DecodeColor(b[8..], block, threeColor: false);
						// BC3 alpha uses the same 8-byte layout as a BC4 channel, here written
						// into channel 3.
						DecodeChannel(b, block, 3);
						break;
					case TextureFormat.Bc4:
						DecodeChannel(b, block, 0);
						break;
					case TextureFormat.Bc5:
						DecodeChannel(b, block, 0);
						DecodeChannel(b[8..], block, 1);
						break;
				}
				// Edge blocks are clipped to the image. With a width of 6, block column 1 copies
				// only its first two columns.
				for (int y = 0; y < 4 && by * 4 + y < h; y++)
					for (int x = 0; x < 4 && bx * 4 + x < w; x++)
						block.Slice((y * 4 + x) * 4, 4).CopyTo(rgba.AsSpan(((by * 4 + y) * w + bx * 4 + x) * 4));
			}
		return rgba;
	}

	/// <summary>
	/// One BC7 block in mode 6: a single pair of RGBA endpoints, 7 bits and a parity bit per
	/// channel, spanning the block's per-channel minimum and maximum, with sixteen 4-bit indices.
	/// </summary>
	static void EncodeBc7(ReadOnlySpan<byte> block, Span<byte> o)
	{
		Span<Vector4> px = stackalloc Vector4[16];
		// Starting from these extremes, the first texel sets both min and max.
		Vector4 min = new(255), max = Vector4.Zero;
		for (int i = 0; i < 16; i++)
		{
			px[i] = new Vector4(block[i * 4], block[i * 4 + 1], block[i * 4 + 2], block[i * 4 + 3]);
			min = Vector4.Min(min, px[i]);
			max = Vector4.Max(max, px[i]);
		}

		// Each endpoint becomes seven bits per channel plus one parity bit shared by all four
		// channels.
		var (q0, p0) = QuantizeBc7(min);
		var (q1, p1) = QuantizeBc7(max);
		Span<int> indices = stackalloc int[16];
		Bc7Indices(px, q0, p0, q1, p1, indices);
		// The first index is stored with its top bit left out, so it must be below 8: otherwise
		// the endpoints swap and every index turns around.
		if (indices[0] >= 8)
		{
			(q0, p0, q1, p1) = (q1, p1, q0, p0);
			// Mirroring each index keeps the decoded colour the same after the swap, because the
			// weight table is symmetric.
			for (int i = 0; i < 16; i++)
				indices[i] = 15 - indices[i];
		}

		// Bits go out least significant first from bit 0 of the block. That is 7 + 56 + 2 + 3 + 60
		// = 128 bits, exactly 16 bytes.
		var bits = new BitWriter(o);
		// Written low bit first, 1 << 6 in 7 bits gives six zero bits and then a one.
		bits.Write(1 << 6, 7);
		// Endpoint channels are interleaved: R0, R1, G0, G1, B0, B1, A0, A1.
		for (int c = 0; c < 4; c++)
		{
			bits.Write(q0[c], 7);
			bits.Write(q1[c], 7);
		}
		bits.Write(p0, 1);
		bits.Write(p1, 1);
		bits.Write(indices[0], 3);
		for (int i = 1; i < 16; i++)
			bits.Write(indices[i], 4);
	}

	/// <summary>
	/// Box-filters a 2x2 footprint into each output texel, weighting colour by alpha.
	/// </summary>
	static (byte[] Pixels, int Width, int Height) Half(byte[] src, int w, int h)
	{
		// Sizes round down and never drop below 1. With an odd width such as 5, the output is 2
		// wide and source column 4 is ignored.
		int nw = Math.Max(1, w / 2);
		int nh = Math.Max(1, h / 2);
		byte[] dst = new byte[nw * nh * 4];
		// Each row writes only its own part of dst, so the rows can run in parallel.
		Parallel.For(0, nh, y =>
		{
			// Clamping repeats the last row or column when a dimension is already 1.
			int r0 = Math.Min(y * 2, h - 1);
			int r1 = Math.Min(y * 2 + 1, h - 1);
			for (int x = 0; x < nw; x++)
			{
				int c0 = Math.Min(x * 2, w - 1);
				int c1 = Math.Min(x * 2 + 1, w - 1);
				int p00 = (r0 * w + c0) * 4;
				int p01 = (r0 * w + c1) * 4;
				int p10 = (r1 * w + c0) * 4;
				int p11 = (r1 * w + c1) * 4;
				int weight = src[p00 + 3] + src[p01 + 3] + src[p10 + 3] + src[p11 + 3];

				int o = (y * nw + x) * 4;
				for (int channel = 0; channel < 3; channel++)
				{
					// Weighting by alpha keeps the colour of transparent texels from bleeding in.
					// Two opaque red texels and two transparent black ones give red 255 and alpha
					// 128. When all four are transparent, a plain rounded mean is used instead.
					dst[o + channel] = weight == 0
						? (byte)((src[p00 + channel] + src[p01 + channel] + src[p10 + channel] + src[p11 + channel] + 2) / 4)
						: (byte)((src[p00 + channel] * src[p00 + 3] + src[p01 + channel] * src[p01 + 3]
							+ src[p10 + channel] * src[p10 + 3] + src[p11 + channel] * src[p11 + 3] + weight / 2) / weight);
				}
				dst[o + 3] = (byte)((weight + 2) / 4);
			}
		});
		return (dst, nw, nh);
	}

	/// <summary>
	/// Writes one level at offset at in dst. Block formats read 4x4 tiles in row-major block order.
	/// </summary>
	static void EncodeLevel(byte[] src, int w, int h, TextureFormat format, byte[] dst, int at)
	{
		if (!TextureLayout.IsBlockCompressed(format))
		{
			// A 1x1 pitch gives the bytes per texel, and texels are stored with no row padding.
			int pitch = TextureLayout.Pitch(format, 1, 1).SlicePitch;
			for (int i = 0; i < w * h; i++)
				EncodePixel(format, src.AsSpan(i * 4, 4), dst.AsSpan(at + i * pitch, pitch));
			return;
		}

		bool colorOnly = format is TextureFormat.Bc1 or TextureFormat.Bc4;
		int blockBytes = colorOnly ? 8 : 16;
		int bw = (w + 3) / 4;
		int bh = (h + 3) / 4;

		// Each block row has its own scratch buffer and writes only its own blocks, so the rows
		// run independently.
		Parallel.For(0, bh, by =>
		{
			Span<byte> block = stackalloc byte[64];
			for (int bx = 0; bx < bw; bx++)
			{
				for (int y = 0; y < 4; y++)
				{
					// Reads past the image edge repeat the last valid row or column, so partial
					// blocks are filled with real colours.
					int sy = Math.Min(by * 4 + y, h - 1);
					for (int x = 0; x < 4; x++)
					{
						int sx = Math.Min(bx * 4 + x, w - 1);
						src.AsSpan((sy * w + sx) * 4, 4).CopyTo(block[((y * 4 + x) * 4)..]);
					}
				}
				Span<byte> o = dst.AsSpan(at + (by * bw + bx) * blockBytes, blockBytes);
				switch (format)
				{
					case TextureFormat.Bc1:
						// In BC1, texels with alpha below 128 become the transparent index.
						EncodeColor(block, o, punchThrough: true);
						break;
					case TextureFormat.Bc2:
					{
						ulong alpha = 0;
						for (int i = 0; i < 16; i++)
							alpha |= (ulong)((block[i * 4 + 3] * 15 + 127) / 255) << (4 * i);
						BinaryPrimitives.WriteUInt64LittleEndian(o, alpha);
						EncodeColor(block, o[8..], punchThrough: false);
						break;
					}
					case TextureFormat.Bc3:
						// Alpha goes in the first 8 bytes and colour in the second, the same order
						// Decode reads.
						EncodeChannel(block, 3, o);
						EncodeColor(block, o[8..], punchThrough: false);
						break;
					case TextureFormat.Bc4:
						EncodeChannel(block, 0, o);
						break;
					case TextureFormat.Bc5:
						EncodeChannel(block, 0, o);
						EncodeChannel(block, 1, o[8..]);
						break;
					case TextureFormat.Bc7:
						EncodeBc7(block, o);
						break;
				}
			}
		});
	}

	static void EncodePixel(TextureFormat format, ReadOnlySpan<byte> p, Span<byte> o)
	{
		switch (format)
		{
			// Red and blue swap places. The X variant always stores alpha 255.
			case TextureFormat.B8G8R8A8 or TextureFormat.B8G8R8X8:
				o[0] = p[2]; o[1] = p[1]; o[2] = p[0]; o[3] = format == TextureFormat.B8G8R8X8 ? (byte)255 : p[3];
				break;
			case TextureFormat.R8G8B8A8:
				p.CopyTo(o);
				break;
			case TextureFormat.B5G5R5A1:
			{
				// Alpha becomes a single bit at a threshold of 128. Each colour channel rounds to
				// 5 bits (255 gives 31), with red in bits 10–14.
				int packed = (p[3] >= 128 ? 0x8000 : 0) | (p[0] * 31 + 127) / 255 << 10
					| (p[1] * 31 + 127) / 255 << 5 | (p[2] * 31 + 127) / 255;
				BinaryPrimitives.WriteUInt16LittleEndian(o, (ushort)packed);
				break;
			}
			case TextureFormat.A8:
				o[0] = p[3];
				break;
			case TextureFormat.L8:
				// The weights add up to 256, so the shift normalizes them; white stays 255.
				o[0] = (byte)((p[0] * 77 + p[1] * 150 + p[2] * 29 + 128) >> 8);
				break;
		}
	}

	static void DecodePixel(TextureFormat format, byte[] src, int i, Span<byte> o)
	{
		int pitch = TextureLayout.Pitch(format, 1, 1).SlicePitch;
		// When the data is too short, the texel is left as the zeros it was allocated with.
		if ((i + 1) * pitch > src.Length)
			return;

		Span<byte> p = src.AsSpan(i * pitch, pitch);
		switch (format)
		{
			case TextureFormat.B8G8R8A8 or TextureFormat.B8G8R8X8:
				o[0] = p[2]; o[1] = p[1]; o[2] = p[0]; o[3] = format == TextureFormat.B8G8R8X8 ? (byte)255 : p[3];
				break;
			case TextureFormat.R8G8B8A8:
				p.CopyTo(o);
				break;
			case TextureFormat.B5G5R5A1:
			{
				int packed = BinaryPrimitives.ReadUInt16LittleEndian(p);
				// Expanding by 255 / 31 maps 31 back to 255.
				o[0] = (byte)(((packed >> 10) & 0x1F) * 255 / 31);
				o[1] = (byte)(((packed >> 5) & 0x1F) * 255 / 31);
				o[2] = (byte)((packed & 0x1F) * 255 / 31);
				o[3] = (packed & 0x8000) != 0 ? (byte)255 : (byte)0;
				break;
			}
			case TextureFormat.A8:
				// A8 decodes as white carrying the stored alpha, and L8 as opaque grey.
				o[0] = o[1] = o[2] = 255;
				o[3] = p[0];
				break;
			case TextureFormat.L8:
				o[0] = o[1] = o[2] = p[0];
				o[3] = 255;
				break;
		}
	}

	/// <summary>
	/// Fits one BC1-style colour half: endpoints, then 2-bit indices.
	/// </summary>
	static void EncodeColor(ReadOnlySpan<byte> block, Span<byte> o, bool punchThrough)
	{
		Span<Vector3> colors = stackalloc Vector3[16];
		Span<bool> skip = stackalloc bool[16];
		int fit = 0;
		bool hasTransparent = false;
		for (int i = 0; i < 16; i++)
		{
			// Texels are skipped only in punch-through mode, and only when their alpha is below
			// 128.
			skip[i] = punchThrough && block[i * 4 + 3] < 128;
			hasTransparent |= skip[i];
			colors[i] = new Vector3(block[i * 4], block[i * 4 + 1], block[i * 4 + 2]);
			if (!skip[i])
				fit++;
		}

		// When every texel is transparent, both endpoints are 0. Since c0 <= c1, the decoder uses
		// three-colour mode, and index 3 in every slot decodes as transparent.
		if (fit == 0)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(o, 0);
			BinaryPrimitives.WriteUInt32LittleEndian(o[4..], 0xFFFFFFFF);
			return;
		}

		var (a, b) = PrincipalEnds(colors, skip);
		ColorBlock best = EvaluateColor(colors, skip, Pack565(a), Pack565(b), hasTransparent);
		// Refinement runs only when no texel is transparent. FitColors weighs all sixteen texels
		// with four-colour weights, and the refit is evaluated in four-colour mode. It runs for at
		// most two rounds and stops as soon as the error stops falling.
		for (int round = 0; round < 2 && !hasTransparent; round++)
		{
			if (FitColors(colors, best.Indices) is not (var start, var end))
				break;
			ColorBlock next = EvaluateColor(colors, skip, Pack565(start), Pack565(end), threeColor: false);
			if (next.Error >= best.Error)
				break;
			best = next;
		}

		BinaryPrimitives.WriteUInt16LittleEndian(o, best.C0);
		BinaryPrimitives.WriteUInt16LittleEndian(o[2..], best.C1);
		BinaryPrimitives.WriteUInt32LittleEndian(o[4..], best.Indices);
	}

	/// <summary>
	/// Takes the mean and covariance of the unskipped colours, finds the main axis by 8 rounds of
	/// power iteration, and returns the extreme projections along it. The first value returned is
	/// the high end.
	/// </summary>
	static (Vector3 A, Vector3 B) PrincipalEnds(ReadOnlySpan<Vector3> colors, ReadOnlySpan<bool> skip)
	{
		Vector3 mean = Vector3.Zero;
		int count = 0;
		for (int i = 0; i < colors.Length; i++)
		{
			if (skip[i])
				continue;

			mean += colors[i];
			count++;
		}
		// Callers pass at least one unskipped texel, so count is never zero here.
		mean /= count;

		float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
		for (int i = 0; i < colors.Length; i++)
		{
			if (skip[i])
				continue;

			Vector3 d = colors[i] - mean;
			xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z;
			yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
		}

		Vector3 axis = new(1, 1, 1);
		for (int round = 0; round < 8; round++)
		{
			axis = new Vector3(xx * axis.X + xy * axis.Y + xz * axis.Z, xy * axis.X + yy * axis.Y + yz * axis.Z, xz * axis.X + yz * axis.Y + zz * axis.Z);
			float length = axis.Length();
			if (length < 1e-6f)
			{
				if (xx + yy + zz < 1e-6f)
					return (mean, mean); // every texel one colour, so both ends are that colour
				// The spread lies orthogonal to the current axis, so restart from the channel
				// with the largest variance.
				axis = xx >= yy && xx >= zz ? Vector3.UnitX : yy >= zz ? Vector3.UnitY : Vector3.UnitZ;
				continue;
			}
			axis /= length;
		}

		float min = float.MaxValue;
		float max = float.MinValue;
		for (int i = 0; i < colors.Length; i++)
		{
			if (skip[i])
				continue;

			float t = Vector3.Dot(colors[i] - mean, axis);
			min = Math.Min(min, t);
			max = Math.Max(max, t);
		}

		// Each end is pulled inward by one sixteenth of the range, then clamped back into 0–255.
		float inset = (max - min) / 16;
		return (Clamp255(mean + axis * (max - inset)), Clamp255(mean + axis * (min + inset)));
	}

	static Vector3 Clamp255(Vector3 v) => Vector3.Clamp(v, Vector3.Zero, new Vector3(255));

	/// <summary>
	/// Builds the palette that a decoder derives from c0 and c1, gives each texel its nearest
	/// entry, and sums the squared RGB error.
	/// </summary>
	static ColorBlock EvaluateColor(ReadOnlySpan<Vector3> colors, ReadOnlySpan<bool> transparent, ushort c0, ushort c1, bool threeColor)
	{
		// Four-colour mode needs c0 >= c1 and three-colour mode needs c0 <= c1, so the endpoints
		// are swapped to fit the requested mode.
		if (threeColor ? c0 > c1 : c0 < c1)
		{
			(c0, c1) = (c1, c0);
		}

		Span<Vector3> palette = stackalloc Vector3[4];
		palette[0] = Unpack565(c0);
		palette[1] = Unpack565(c1);
		int used;
		// When the endpoints are equal, a BC1 decoder would use three-colour mode, where index 3
		// is transparent. Only index 0 is offered then, and every entry has the same colour
		// anyway.
		if (threeColor || c0 == c1)
		{
			palette[2] = Floor((palette[0] + palette[1]) / 2);
			used = c0 == c1 && !threeColor ? 1 : 3;
		}
		else
		{
			palette[2] = Floor((2 * palette[0] + palette[1]) / 3);
			palette[3] = Floor((palette[0] + 2 * palette[1]) / 3);
			used = 4;
		}

		uint indices = 0;
		float error = 0;
		for (int i = 0; i < 16; i++)
		{
			int entry = 0;
			if (transparent[i])
			{
				// Transparent texels take index 3 and add nothing to the error.
				entry = 3;
			}
			else
			{
				float best = float.MaxValue;
				for (int p = 0; p < used; p++)
				{
					float d = Vector3.DistanceSquared(colors[i], palette[p]);
					if (d < best)
					{
						best = d;
						entry = p;
					}
				}
				error += best;
			}
			// Each texel takes 2 bits, with texel 0 in the lowest bits.
			indices |= (uint)entry << (2 * i);
		}
		return new ColorBlock(c0, c1, indices, error);
	}

	/// <summary>
	/// Solves the 2x2 normal equations for the endpoint pair that best reproduces the colours under
	/// the current indices.
	/// </summary>
	static (Vector3 A, Vector3 B)? FitColors(ReadOnlySpan<Vector3> colors, uint indices)
	{
		// Index weights toward the first endpoint: 0 is all c0, 1 is all c1, and 2 and 3 sit at
		// two thirds and one third.
		ReadOnlySpan<float> weight = [1, 0, 2f / 3, 1f / 3];

		float xx = 0, xy = 0, yy = 0;
		Vector3 x = Vector3.Zero;
		Vector3 y = Vector3.Zero;
		for (int i = 0; i < 16; i++)
		{
			float a = weight[(int)(indices >> (2 * i)) & 3];
			float b = 1 - a;
			xx += a * a; xy += a * b; yy += b * b;
			x += a * colors[i];
			y += b * colors[i];
		}

		// The determinant is near zero when every texel shares one weight, for example when all
		// use index 0. No unique fit exists then.
		float det = xx * yy - xy * xy;
		if (MathF.Abs(det) < 1e-6f)
			return null;

		return (Clamp255((x * yy - y * xy) / det), Clamp255((y * xx - x * xy) / det));
	}

	/// <summary>
	/// Rounds each channel to 5, 6 and 5 bits, with red in the top bits.
	/// </summary>
	static ushort Pack565(Vector3 c)
	{
		return (ushort)(((int)MathF.Round(c.X * 31 / 255) << 11) | ((int)MathF.Round(c.Y * 63 / 255) << 5) | (int)MathF.Round(c.Z * 31 / 255));
	}

	/// <summary>
	/// Bits are replicated to widen each channel back to 8 bits: 5-bit 31 gives 255, and 16 gives
	/// 132.
	/// </summary>
	static Vector3 Unpack565(ushort c)
	{
		int r = c >> 11, g = (c >> 5) & 0x3F, b = c & 0x1F;
		return new Vector3((r << 3) | (r >> 2), (g << 2) | (g >> 4), (b << 3) | (b >> 2));
	}

	static Vector3 Floor(Vector3 v) => new(MathF.Floor(v.X), MathF.Floor(v.Y), MathF.Floor(v.Z));

	static void DecodeColor(ReadOnlySpan<byte> b, Span<byte> block, bool threeColor)
	{
		var c0 = BinaryPrimitives.ReadUInt16LittleEndian(b);
		var c1 = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
		var indices = BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);

		Span<Vector3> palette = stackalloc Vector3[4];
		palette[0] = Unpack565(c0);
		palette[1] = Unpack565(c1);
		// Only BC1 allows the three-colour mode, and index 3 there decodes as transparent black.
		bool punchThrough = threeColor && c0 <= c1;
		if (punchThrough)
		{
			palette[2] = Floor((palette[0] + palette[1]) / 2);
		}
		else
		{
			palette[2] = Floor((2 * palette[0] + palette[1]) / 3);
			palette[3] = Floor((palette[0] + 2 * palette[1]) / 3);
		}

		for (int i = 0; i < 16; i++)
		{
			int entry = (int)(indices >> (2 * i)) & 3;
			Vector3 color = palette[entry];
			block[i * 4] = (byte)color.X; block[i * 4 + 1] = (byte)color.Y; block[i * 4 + 2] = (byte)color.Z;
			if (punchThrough && entry == 3)
				block[i * 4] = block[i * 4 + 1] = block[i * 4 + 2] = block[i * 4 + 3] = 0;
		}
	}

	/// <summary>
	/// Endpoints, packed indices and summed squared error for one colour candidate.
	/// </summary>
	readonly record struct ColorBlock(ushort C0, ushort C1, uint Indices, float Error);

	/// <summary>
	/// Tries two endpoint pairs for one channel and keeps whichever has less squared error. Indices
	/// take 48 bits, stored little-endian in 6 bytes.
	/// </summary>
	static void EncodeChannel(ReadOnlySpan<byte> block, int channel, Span<byte> o)
	{
		Span<byte> values = stackalloc byte[16];
		int min = 255, max = 0;
		int innerMin = 255, innerMax = 0;
		for (int i = 0; i < 16; i++)
		{
			byte v = values[i] = block[i * 4 + channel];
			min = Math.Min(min, v);
			max = Math.Max(max, v);
			if (v > 0 && v < 255)
			{
				innerMin = Math.Min(innerMin, v);
				innerMax = Math.Max(innerMax, v);
			}
		}

		// With max above min this is the eight-value mode. When all values are equal, max equals
		// min and the six-value mode is used.
		var widest = EvaluateChannel(values, (byte)max, (byte)min);
		// The inner pair ignores 0 and 255 and puts the smaller value first. That selects the
		// six-value mode, whose palette holds exact 0 and 255. If there are no inner values, (0,
		// 0) is tried instead.
		var inset = innerMin > innerMax
			? EvaluateChannel(values, 0, 0)
			: EvaluateChannel(values, (byte)innerMin, (byte)innerMax);
		var best = inset.Error < widest.Error ? inset : widest;

		o[0] = best.A0;
		o[1] = best.A1;
		for (int i = 0; i < 6; i++)
			o[2 + i] = (byte)(best.Indices >> (8 * i));
	}

	/// <summary>
	/// Picks the nearest of the eight palette entries for each texel, 3 bits each, and sums the
	/// squared differences.
	/// </summary>
	static ChannelBlock EvaluateChannel(ReadOnlySpan<byte> values, byte a0, byte a1)
	{
		Span<int> palette = stackalloc int[8];
		ChannelPalette(a0, a1, palette);

		ulong indices = 0;
		int error = 0;
		for (int i = 0; i < 16; i++)
		{
			int entry = 0;
			int best = int.MaxValue;
			for (int p = 0; p < 8; p++)
			{
				int d = Math.Abs(values[i] - palette[p]);
				if (d < best)
				{
					best = d;
					entry = p;
				}
			}
			error += best * best;
			indices |= (ulong)entry << (3 * i);
		}
		return new ChannelBlock(a0, a1, indices, error);
	}

	static void ChannelPalette(int a0, int a1, Span<int> palette)
	{
		palette[0] = a0;
		palette[1] = a1;
		// When a0 > a1, six values are interpolated in sevenths with rounding. For a0 = 70 and a1
		// = 0, entry 2 is 423 / 7 = 60.
		if (a0 > a1)
		{
			for (int i = 1; i <= 6; i++)
				palette[1 + i] = ((7 - i) * a0 + i * a1 + 3) / 7;
		}
		else
		{
			// Otherwise four values are interpolated in fifths, and the last two entries are fixed
			// at 0 and 255.
			for (int i = 1; i <= 4; i++)
				palette[1 + i] = ((5 - i) * a0 + i * a1 + 2) / 5;
			palette[6] = 0;
			palette[7] = 255;
		}
	}

	/// <summary>
	/// Rebuilds the same palette from the two stored endpoints, then reads the 48-bit index field,
	/// 3 bits per texel.
	/// </summary>
	static void DecodeChannel(ReadOnlySpan<byte> b, Span<byte> block, int channel)
	{
		Span<int> palette = stackalloc int[8];
		ChannelPalette(b[0], b[1], palette);

		ulong indices = 0;
		for (int i = 0; i < 6; i++)
			indices |= (ulong)b[2 + i] << (8 * i);
		for (int i = 0; i < 16; i++)
			block[i * 4 + channel] = (byte)palette[(int)(indices >> (3 * i)) & 7];
	}

	/// <summary>
	/// Endpoints, 3-bit indices and squared error for one channel candidate.
	/// </summary>
	readonly record struct ChannelBlock(byte A0, byte A1, ulong Indices, int Error);

	/// <summary>
	/// Tries both parity bits and keeps the one whose values 2q + p come closest to the endpoint
	/// over all four channels.
	/// </summary>
	static (int[] Solution, int Parity) QuantizeBc7(Vector4 e)
	{
		int[] best = new int[4];
		int bestParity = 0;
		float acc = float.MaxValue;
		for (int p = 0; p < 2; ++p)
		{
			int[] q = new int[4];
			float single = 0;
			for (int i = 0; i < 4; ++i)
			{
				// For 255, parity 1 gives q = 127, which is exact. Parity 0 would clamp to 127 and
				// give 254.
				q[i] = Math.Clamp((int)MathF.Round((e[i] - p) / 2), 0, 127);

				float diff = (q[i] << 1 | p) - e[i];
				single += diff * diff;
			}

			if (single < acc)
			{
				acc = single;
				best = q;
				bestParity = p;
			}
		}
		return (best, bestParity);
	}

	/// <summary>
	/// Builds the 16-step ramp between the two decoded endpoints, assigns each texel the nearest
	/// step in RGBA, and returns the summed squared distance.
	/// </summary>
	static float Bc7Indices(ReadOnlySpan<Vector4> px, int[] q0, int p0, int[] q1, int p1, Span<int> indices)
	{
		float acc = 0;
		Span<Vector4> ramp = stackalloc Vector4[16];
		for (int i = 0; i < 16; ++i)
		{
			int w = Bc7Weights[i];
			for (int c = 0; c < 4; c++)
				ramp[i][c] = ((64 - w) * (q0[c] * 2 + p0) + w * (q1[c] * 2 + p1) + 32) >> 6;
		}

		for (int i = 0; i < 16; ++i)
		{
			float best = float.MaxValue;
			for (int ii = 0; ii < 16; ++ii)
			{
				float d = Vector4.DistanceSquared(px[i], ramp[ii]);
				if (d < best)
				{
					best = d;
					indices[i] = ii;
				}
			}
			acc += best;
		}
		return acc;
	}

	/// <summary>
	/// Packs values into a span least significant bit first at a running bit position. Each bit is
	/// either set or cleared, so earlier contents of the span do not matter.
	/// </summary>
	ref struct BitWriter(Span<byte> output)
	{
		int _at = 0;
		readonly Span<byte> _output = output;

		public void Write(int value, int count)
		{
			for (int i = 0; i < count; i++, _at++)
			{
				if (((value >> i) & 1) != 0)
				{
					_output[_at >> 3] |= (byte)(1 << (_at & 7));
				}
				else
				{
					_output[_at >> 3] &= (byte)~(1 << (_at & 7));
				}
			}
		}
	}
}
