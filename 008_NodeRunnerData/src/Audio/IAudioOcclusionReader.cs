/*
 * Decodes a byte array into a single AudioOcclusion result.
 */
namespace NodeRunner.Data.Audio;

public interface IAudioOcclusionReader
{
    AudioOcclusion Read(byte[] data);
}
