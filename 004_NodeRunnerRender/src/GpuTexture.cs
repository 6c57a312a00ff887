using System.Linq;
using System.Numerics;
using NodeRunner.Data.Textures;
using Vortice.Direct3D11;
using Vortice.DXGI;
using TextureLayout = NodeRunner.Data.Textures.TextureLayout;

namespace NodeRunner.Render;

/// <summary>
/// Texture GPU compressée native (aucun décodage côté CPU) : les blocs BC
/// sont envoyés tels quels au GPU, avec toute la chaîne de mips. Le GPU filtre
/// et échantillonne directement le format comprimé (4 bits/texel pour BC1).
/// </summary>
public sealed class GpuTexture : IDisposable
{
    private GpuTexture(ID3D11ShaderResourceView view, long byteSize, Vector4? averageColor)
    {
        View = view;
        ByteSize = byteSize;
        AverageColor = averageColor;
    }

    internal ID3D11ShaderResourceView View { get; }

    /// <summary>Octets de données envoyées au GPU (chaîne de mips), pour le budget de VRAM.</summary>
    public long ByteSize { get; }

    /// <summary>Couleur moyenne de la texture, si elle a pu être calculée.</summary>
    public Vector4? AverageColor { get; }

    public static unsafe GpuTexture? Create(ID3D11Device device, TextureData texture)
    {
        var dxgiFormat = ToDxgi(texture.Format);
        // Levels come with byte offsets and pitches into texture.Data; an empty list or an
        // unmapped format yields null rather than an exception, so callers can fall back to
        // CreateSolid.
        var levels = TextureLayout.GetMipLevels(texture);
        if (dxgiFormat == Format.Unknown || levels.Count == 0)
        {
            return null;
        }

        // Les formats blocs exigent des dimensions multiples de 4.
        if (TextureLayout.IsBlockCompressed(texture.Format) && (texture.Width % 4 != 0 || texture.Height % 4 != 0))
        {
            return null;
        }

        var description = new Texture2DDescription
        {
            Width = (uint)texture.Width,
            Height = (uint)texture.Height,
            MipLevels = (uint)levels.Count,
            ArraySize = 1,
            Format = dxgiFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable,
            BindFlags = BindFlags.ShaderResource,
        };

        // Data is pinned only for the creation call; an immutable texture copies its initial data
        // at creation, so the pointers need not outlive this block.
        fixed (byte* pointer = texture.Data)
        {
            var subresources = new SubresourceData[levels.Count];
            for (var i = 0; i < levels.Count; i++)
            {
                // One SubresourceData per mip, most detailed first; the order must match MipLevels
                // in the description.
                subresources[i] = new SubresourceData(
                    (nint)(pointer + levels[i].Offset),
                    (uint)levels[i].RowPitch,
                    (uint)levels[i].SlicePitch);
            }

            using var resource = device.CreateTexture2D(description, subresources);
            var view = device.CreateShaderResourceView(resource, new ShaderResourceViewDescription
            {
                Format = dxgiFormat,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView
                {
                    MipLevels = (uint)levels.Count,
                    MostDetailedMip = 0,
                },
            });
            // ByteSize sums each level's SlicePitch, e.g. a 256×256 BC1 chain gives 32768 + 8192 +
            // 2048 + 512 + 128 + 32 + 8 + 8 + 8 = 43144 bytes.
            return new GpuTexture(view, levels.Sum(l => l.SlicePitch), TextureAverage.Of(texture, levels));
        }
    }

    /// <summary>Texture 1×1 d'une couleur unie (texture manquante ou repli).</summary>
    public static GpuTexture? CreateSolid(ID3D11Device device, byte r, byte g, byte b, byte a)
    {
        // An RGBA 1×1 texture bypasses the multiple-of-4 rule, which applies only to block
        // formats.
        var texture = new TextureData
        {
            NameHash = 0,
            Name = "solid",
            Width = 1,
            Height = 1,
            MipLevels = 1,
            Format = TextureFormat.R8G8B8A8,
            Data = [r, g, b, a],
        };
        return Create(device, texture);
    }

    /// <summary>
    /// Any format not listed maps to Unknown, which makes Create return null.
    /// </summary>
    private static Format ToDxgi(TextureFormat format) => format switch
    {
        TextureFormat.Bc1 => Format.BC1_UNorm,
        TextureFormat.Bc2 => Format.BC2_UNorm,
        TextureFormat.Bc3 => Format.BC3_UNorm,
        TextureFormat.Bc4 => Format.BC4_UNorm,
        TextureFormat.Bc5 => Format.BC5_UNorm,
        TextureFormat.Bc7 => Format.BC7_UNorm,
        TextureFormat.B8G8R8A8 => Format.B8G8R8A8_UNorm,
        TextureFormat.B8G8R8X8 => Format.B8G8R8X8_UNorm,
        TextureFormat.R8G8B8A8 => Format.R8G8B8A8_UNorm,
        TextureFormat.B5G5R5A1 => Format.B5G5R5A1_UNorm,
        TextureFormat.A8 => Format.A8_UNorm,
        _ => Format.Unknown,
    };

    public void Dispose() => View.Dispose();
}
