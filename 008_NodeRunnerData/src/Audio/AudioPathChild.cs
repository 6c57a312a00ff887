/*
 * Pairs a parent key with a portal link index in one value-type record.
 */
namespace NodeRunner.Data.Audio;

public readonly record struct AudioPathChild(uint ParentKey, int PortalLinkIndex);
