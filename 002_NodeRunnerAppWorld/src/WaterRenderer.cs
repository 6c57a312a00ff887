// Stand-in for the map view's water-surface renderer (waves over the water parts of the drawn
// models), which this part does not hold. A renderer is not rebuilt here: the water parts are
// already drawn flat by ModelRenderer's solid pass, and this adds no waves over them.
using System.Numerics;
using NodeRunner.Render;

namespace NodeRunner.App.World;

internal sealed class WaterRenderer
{
    /// <summary>Would draw the water parts of <paramref name="model"/> with waves of the given
    /// height; the stand-in draws nothing more than the model's own pass did.</summary>
    public void DrawMesh(GpuModel model, Matrix4x4 transform, float waveAmplitude)
    {
    }
}
