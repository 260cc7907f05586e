/*
 * Immutable four-part version made of an ABI number plus major, minor and patch; ToString gives
 * "1.2.3 (abi 7)" for major 1, minor 2, patch 3 and ABI 7.
 */
namespace LorraLia.CLink;

public readonly struct CLinkVersion
{
    public CLinkVersion(uint abiVersion, uint major, uint minor, uint patch)
    {
        AbiVersion = abiVersion;
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    public uint AbiVersion { get; }
    public uint Major { get; }
    public uint Minor { get; }
    public uint Patch { get; }

    public override string ToString() => $"{Major}.{Minor}.{Patch} (abi {AbiVersion})";
}
