/*
 * Turns an HLSL file name into compiled bytecode. Source prefers a loose copy in a Shaders folder
 * beside the executable and falls back to a manifest resource with the same name. AsciiSource
 * swaps every non-ASCII character for a space, giving exactly one byte per char. Compile runs
 * these two steps in order and passes the bytes to the D3D compiler.
 */
using System.Reflection;
using SharpDX.D3DCompiler;

namespace WelreTo.Rendering;

/// <summary>HLSL from a file (preferred — can be edited without a rebuild) or embedded.</summary>
public static class ShaderLoader
{
    public static string Source(string name)
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Shaders", name);
        if (System.IO.File.Exists(path))
            return System.IO.File.ReadAllText(path);
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                      ?? throw new System.IO.FileNotFoundException("Embedded shader missing: " + name);
        using var r = new System.IO.StreamReader(s);
        return r.ReadToEnd();
    }

    public static byte[] AsciiSource(string src)
    {
        var bytes = new byte[src.Length];
        for (var i = 0; i < src.Length; i++)
            bytes[i] = src[i] < 128 ? (byte)src[i] : (byte)' ';
        return bytes;
    }

    public static ShaderBytecode Compile(string name, string entry, string profile)
    {
        var src = Source(name);
        var result = ShaderBytecode.Compile(AsciiSource(src), entry, profile,
            ShaderFlags.OptimizationLevel3 | ShaderFlags.PackMatrixRowMajor, EffectFlags.None, name);
        // A null bytecode counts the same as reported errors, and the compiler's message goes into
        // the exception.
        if (result.Bytecode == null || result.HasErrors)
            throw new InvalidOperationException($"Shader {name}:{entry} failed to compile:\n{result.Message}");
        return result.Bytecode;
    }
}
