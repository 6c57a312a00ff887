namespace NodeRunner.Data.Audio;

public interface ISoundBankReader
{
    /// <summary>Decodes the tracks now; each track's waveform decodes on demand, possibly from more than one thread.</summary>
    SoundBank Read(byte[] data);
}
