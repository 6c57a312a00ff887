/*
 * Value-type record of a portal entity's link type, maximum occlusion, model hash and door/glass
 * flags.
 */
namespace NodeRunner.Data.Audio;

public readonly record struct AudioPortalEntity(uint LinkType, float MaxOcclusion,
    uint ModelHash, bool IsDoor, bool IsGlass);
