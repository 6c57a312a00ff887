// Stand-in for SharpDX.D3DCompiler (a device's shader compiler): the members Landenor calls.
// Compile hands the source to the system's d3dcompiler_47.dll (Windows); without it the result
// carries no bytecode and a message saying the compiler is missing.
using System.Runtime.InteropServices;

namespace SharpDX.D3DCompiler;

/// <summary>Compiler flags (D3DCOMPILE_*), the ones the callers pass.</summary>
[Flags]
public enum ShaderFlags
{
    None = 0,
    PackMatrixRowMajor = 1 << 3,
    OptimizationLevel3 = 1 << 15,
}

/// <summary>Effect compiler flags; only None is passed.</summary>
[Flags]
public enum EffectFlags
{
    None = 0,
}

/// <summary>Compiled shader bytes.</summary>
public sealed class ShaderBytecode : IDisposable
{
    public byte[] Data { get; private set; }

    public ShaderBytecode(byte[] data) => Data = data;

    public static implicit operator byte[](ShaderBytecode b) => b.Data;

    public static CompilationResult Compile(byte[] source, string entry, string profile)
        => Compile(source, entry, profile, ShaderFlags.None, EffectFlags.None, null);

    public static CompilationResult Compile(byte[] source, string entry, string profile,
        ShaderFlags flags, EffectFlags effectFlags, string? sourceFileName)
    {
        try
        {
            int hr = D3DCompile(source, (nint)source.Length, sourceFileName, 0, 0, entry, profile,
                (int)flags, (int)effectFlags, out nint code, out nint errors);
            string message = Take(errors) is { } e ? System.Text.Encoding.ASCII.GetString(e).TrimEnd('\0') : "";
            byte[]? bytes = Take(code);
            if (hr < 0 || bytes == null)
                return new CompilationResult(null, hr < 0 ? hr : -1, message.Length > 0 ? message : $"D3DCompile failed (0x{hr:X8})");
            return new CompilationResult(new ShaderBytecode(bytes), hr, message);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new CompilationResult(null, -1, "No HLSL compiler on this system (d3dcompiler_47.dll): " + ex.Message);
        }
    }

    public void Dispose() => Data = [];

    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
    private static extern int D3DCompile(byte[] src, nint size, string? name, nint defines, nint include,
        string entry, string target, int flags1, int flags2, out nint code, out nint errors);

    // An ID3DBlob: GetBufferPointer and GetBufferSize are vtable slots 3 and 4, Release slot 2.
    private static unsafe byte[]? Take(nint blob)
    {
        if (blob == 0) return null;
        var vtbl = *(nint**)blob;
        var ptr = ((delegate* unmanaged[Stdcall]<nint, nint>)vtbl[3])(blob);
        var size = ((delegate* unmanaged[Stdcall]<nint, nint>)vtbl[4])(blob);
        var bytes = new byte[size];
        Marshal.Copy(ptr, bytes, 0, bytes.Length);
        ((delegate* unmanaged[Stdcall]<nint, uint>)vtbl[2])(blob);
        return bytes;
    }
}

/// <summary>What a compile gives back: the bytecode (null on failure) and the compiler's messages.</summary>
public sealed class CompilationResult : IDisposable
{
    public ShaderBytecode? Bytecode { get; }
    public int ResultCode { get; }
    public string Message { get; }
    public bool HasErrors => ResultCode < 0;

    public CompilationResult(ShaderBytecode? bytecode, int resultCode, string message)
    {
        Bytecode = bytecode;
        ResultCode = resultCode;
        Message = message;
    }

    public void Dispose() => Bytecode?.Dispose();
}
