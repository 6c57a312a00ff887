// Stand-ins for the readers of the game's sound event trees (.dat54.rel) and of its sound banks
// (.awc), which this program does not hold. The layout of those records is not known to this
// build, so both refuse every file with an InvalidDataException, as a reader does with a file it
// cannot decode: SoundTree.Load lists the refused files in its Errors.
using NodeRunner.Data.Audio;

namespace NodeRunner.App.World;

internal sealed class SoundTreeReader : ISoundTreeReader
{
    public IEnumerable<(uint Id, SoundNode Node)> Read(byte[] data) =>
        throw new InvalidDataException("Arbres de sons .dat54 : format non pris en charge.");
}

/// <param name="audioKey">The key of the encrypted banks, when the game gave one.</param>
internal sealed class SoundBankReader(byte[]? audioKey) : ISoundBankReader
{
    public SoundBank Read(byte[] data) =>
        throw new InvalidDataException("Banques de sons .awc : format non pris en charge.");
}
