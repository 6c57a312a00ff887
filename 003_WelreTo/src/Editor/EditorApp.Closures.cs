using System.Collections.Generic;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// The small types that the EditorApp methods share with their lambdas, local functions and
// iterators: each holds the locals those bodies capture, with the members their uses read.
public sealed partial class EditorApp
{
    // Captured locals of lambdas and iterators (classes: shared by reference).
    private sealed partial class sn { }
    private sealed partial class vv { }
    private sealed partial class zv { }
    private sealed partial class zo { }
    private sealed partial class qt { }
    private sealed partial class ti { }
    private sealed partial class vl { }
    private sealed partial class ve { }
    private sealed partial class aaa { }
    private sealed partial class aab { }
    private sealed partial class aac { }
    private sealed partial class uf { }

    // Captured locals of local functions, passed by ref (structs).
    private partial struct aak { }
    private partial struct agi { }
    private partial struct MarkerDraw { }
    private partial struct PlanOrigin { }
    private partial struct PlaneAxis { }
    private partial struct GrabNormal { }
    private partial struct RayView { }
    private partial struct PlanShell { }
    private partial struct PlanSlab { }
    private partial struct FilterRow { }
    private partial struct RowLayout { }
    private partial struct RectFrame { }
    private partial struct WallFrame { }
    private partial struct ScreenView { }
    private partial struct AnchorFrame { }
    private partial struct FaceFrame { }
    private partial struct EdgeHit { }
    private partial struct TimelineScope { }
    private partial struct UvKeyScope { }
    private partial struct ViewportScope { }
    private partial struct UvTestScope { }
    private partial struct SkyDirScope { }
    private partial struct RandomScope { }
    private partial struct ProblemListScope { }
    private partial struct PlaneScope { }
    private partial struct OcclusionScope { }
    private partial struct MeshSetScope { }
    private partial struct HideSetScope { }
    private partial struct FrontViewScope { }
}
