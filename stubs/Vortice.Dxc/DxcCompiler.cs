// Stand-in for Vortice.Dxc, the DirectX shader compiler for Shader Model 6 (Direct3D 12): not served
// here. A plain stand-in with only the members NodeRunner.Render calls. It holds no compiler: every
// compilation fails with E_NOTIMPL and says so in its errors, and gives no bytecode.
using SharpGen.Runtime;

namespace Vortice.Dxc;

public static class DxcCompiler
{
    public static IDxcResult Compile(string shaderSource, string[] arguments) =>
        new(Result.NotImplemented, "No DirectX shader compiler: Vortice.Dxc is a stand-in here.");
}

/// <summary>What a compilation gave: its status, its messages, and its bytecode when it succeeded.</summary>
public sealed class IDxcResult : IDisposable
{
    private readonly Result _status;
    private readonly string _errors;
    private readonly byte[] _bytecode;

    internal IDxcResult(Result status, string errors, byte[]? bytecode = null)
    {
        _status = status;
        _errors = errors;
        _bytecode = bytecode ?? [];
    }

    public Result GetStatus() => _status;

    public string GetErrors() => _errors;

    public byte[] GetObjectBytecodeArray() => _bytecode;

    public void Dispose() { }
}
