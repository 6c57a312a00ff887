/*
 * Decodes audio game data bytes, given their file name, into GameDataContent.
 */
namespace NodeRunner.Data.Audio;

public interface IAudioGameDataReader
{
    GameDataContent Read(byte[] data, string file);
}
