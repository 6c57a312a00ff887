using System;
using System.Collections.Generic;
using WelreTo.Core.Mesh;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace WelreTo.Rendering;

/// <summary>A shape's GPU buffers, cached per shape id and rebuilt only when that shape's
/// own version changes, together with the CPU-side data they were built from.</summary>
internal sealed class GpuMesh : IDisposable
{
	public bool Edit;
	public List<(RenderVertex[], int[], int[])> Cpu;
	public List<(int[], int[])> FaceCorners;
	public List<(int[], int[])> VertCorners;

	public void Dispose()
	{
		// Releases only the GPU buffers and drops the CPU copies; Version is left as it was.
		foreach (var g in Groups) {g.Vb.Dispose(); g.Ib.Dispose();}
		Groups.Clear();
		Cpu = null;
		VertCorners = null;
		FaceCorners = null;
	}

	/// <summary>
	/// -1 marks a mesh that has not been built yet.
	/// </summary>
	public int Version = -1;
	public readonly List<(Buffer Vb, Buffer Ib, int Count, int Id)> Groups = [];
}
