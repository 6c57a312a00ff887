/*
 * Holds an off-screen colour and depth-stencil texture pair sized by the constructor, with views
 * for rendering into it and sampling it. SavePng copies the colour texture into a CPU-readable
 * staging copy, maps it, and rewrites each row into a bitmap before saving it as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

/// <summary>
/// An off-screen render target whose colour can be sampled as a shader resource or read
/// back to a PNG, e.g. for an offline/headless render or a regression comparison.
/// </summary>
public sealed class PreviewTarget : IDisposable
{
	public readonly int Width, Height;
	private readonly Texture2D color, depth;
	public readonly RenderTargetView Rtv;
	public readonly DepthStencilView Dsv;
	public readonly ShaderResourceView Srv;

	public PreviewTarget(Device device, int w, int h)
	{
		Width = w; Height = h;
		color = new Texture2D(device, new Texture2DDescription
		{
			Width = w, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
			SampleDescription = new SampleDescription(1, 0),
			Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
		});
		// The D24S8 format gives the view eight stencil bits, which a stencil-clearing pass such
		// as the outline draw can use.
		depth = new Texture2D(device, new Texture2DDescription
		{
			Width = w, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.D24_UNorm_S8_UInt,
			SampleDescription = new SampleDescription(1, 0),
			Usage = ResourceUsage.Default, BindFlags = BindFlags.DepthStencil,
		});
		Rtv = new RenderTargetView(device, color);
		Dsv = new DepthStencilView(device, depth);
		Srv = new ShaderResourceView(device, color);
	}

	/// <summary>Read the colour image back and write a PNG — for an offline/headless
	/// render and for before/after regression comparison.</summary>
	public void SavePng(DeviceContext ctx, string path)
	{
		var desc = color.Description;
		// The colour texture has no CPU read access, so a staging twin is made from its own
		// description, keeping the size and format that CopyResource requires.
		desc.Usage = ResourceUsage.Staging; desc.BindFlags = BindFlags.None;
		desc.CpuAccessFlags = CpuAccessFlags.Read; desc.OptionFlags = ResourceOptionFlags.None;
		using var staging = new Texture2D(color.Device, desc);
		ctx.CopyResource(color, staging);
		var map = ctx.MapSubresource(staging, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
		try
		{
			using var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
			var bd = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			var row = new byte[Width * 4];
			for (int y = 0; y < Height; y++)
			{
				// Rows advance by RowPitch and Stride, which may exceed Width*4, while only
				// Width*4 bytes are copied per row. Red and blue are then swapped and alpha is
				// forced opaque: bytes 10,20,30,128 become 30,20,10,255.
				Marshal.Copy(map.DataPointer + y * map.RowPitch, row, 0, row.Length);
				// R8G8B8A8 -> BGRA.
				for (int x = 0; x < row.Length; x += 4) {(row[x], row[x + 2]) = (row[x + 2], row[x]); row[x + 3] = 255;}
				Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, row.Length);
			}
			bmp.UnlockBits(bd);
			var dir = Path.GetDirectoryName(path);
			// A bare file name yields an empty directory, so nothing is created.
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			bmp.Save(path, ImageFormat.Png);
		}
		finally {ctx.UnmapSubresource(staging, 0);}
	}

	public void Dispose()
	{
		// Views are released before the textures they were created on.
		Srv.Dispose(); Rtv.Dispose(); Dsv.Dispose(); color.Dispose(); depth.Dispose();
	}
}
