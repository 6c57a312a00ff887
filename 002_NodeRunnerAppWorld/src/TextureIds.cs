using System;
using System.Collections.Generic;
using NodeRunner.Render;
using Vortice.Direct3D11;

namespace NodeRunner.App.World;

/// <summary>
/// L'enregistrement des vues de textures Direct3D 11 sous un identifiant d'image — le pointeur
/// natif de la vue (<c>ID3D11ShaderResourceView.NativePointer</c>).
/// </summary>
internal sealed class TextureIds
{
    private readonly Dictionary<nint,ID3D11ShaderResourceView> _views=[];

    /// <summary>Enregistre la vue et rend son identifiant.</summary>
    public nint RegisterTexture(ID3D11ShaderResourceView view)
    {
        // The native pointer is the identifier; registering the same view again overwrites its
        // entry with no duplicate.
        _views[view.NativePointer]=view;
        return view.NativePointer;
    }

    /// <inheritdoc cref="RegisterTexture(ID3D11ShaderResourceView)"/>
    public nint RegisterTexture(GpuTexture texture)
    {
        // GpuTexture n'expose pas sa vue : pas d'identifiant.
        return IntPtr.Zero;
    }

    /// <summary>Une texture jetée cesse d'être samplée.</summary>
    public void UnregisterTexture(nint id)=>_views.Remove(id);
}
