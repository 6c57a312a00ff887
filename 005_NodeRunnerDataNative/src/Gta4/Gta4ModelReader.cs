/*
 * Turns a model file stored in the game archives into models keyed by a uint hash, choosing the
 * parser from the file extension. A single drawable and a fragment are stored under the Joaat hash
 * of the file name, while a dictionary returns its own map. A missing entry, a non-resource entry
 * or an unknown extension gives an empty dictionary. Parsing errors of the listed kinds are
 * rethrown as InvalidDataException with the path in the message.
 */
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Native.Gta4;

public sealed class Gta4ModelReader : IModelReader
{
    private Gta4FileSystem me;
    public Gta4ModelReader(Gta4FileSystem files)
    {
        me = files;
    }

    public IReadOnlyDictionary<uint, ModelData> ReadModels(string path)
    {
        if (me.ReadResource(path) is not { } raw)
        {
            return new Dictionary<uint, ModelData>();
        }
        Gta4Drawables.Resource resource = new(raw.body, raw.graphics);
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wdr":
                    {
                        // "foo.wdr" is stored under the hash of "foo", without directory or
                        // extension.
                        uint hash = Joaat.Hash(Path.GetFileNameWithoutExtension(path));
                        return Gta4Drawables.ReadDrawable(resource, 0, hash) is { } one
                            ? new Dictionary<uint, ModelData> { [hash] = one }
                            : [];
                    }

                case ".wdd":
                    return Gta4Drawables.ReadDictionary(resource);

                case ".wft":
                    {
                        uint hashN = Joaat.Hash(Path.GetFileNameWithoutExtension(path));
                        return Gta4Drawables.ReadFragment(resource, hashN) is { } frag
                            ? new Dictionary<uint, ModelData> { [hashN] = frag }
                            : [];
                    }

                default:
                    return new Dictionary<uint, ModelData>();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException($"{path} : modèle illisible ({ex.Message})", ex);
        }
    }
}
