/*
 * Stands in for Apple's AudioUnit (AudioUnit namespace): component descriptions and an audio
 * unit's parameter tree. The units themselves are the stand-in's own (see AVAudioUnitEffect).
 */
using System.Collections.Generic;

namespace AudioUnit;

public enum AudioComponentType : uint
{
    Output = 0x61756f75,   // 'auou'
    Effect = 0x61756678,   // 'aufx'
    Mixer = 0x61756d78,    // 'aumx'
}

public enum AudioUnitSubType : uint
{
    VoiceProcessingIO = 0x7670696f,   // 'vpio'
}

public enum AudioComponentManufacturerType : uint
{
    Apple = 0x6170706c,   // 'appl'
}

public struct AudioComponentDescription
{
    public AudioComponentType ComponentType;
    public AudioUnitSubType ComponentSubType;
    public AudioComponentManufacturerType ComponentManufacturer;
    public uint ComponentFlags;
    public uint ComponentFlagsMask;
}

public class AUParameter
{
    public AUParameter(ulong address, float value) { Address = address; Value = value; }
    public ulong Address { get; }
    public float Value { get; set; }
}

public class AUParameterTree
{
    readonly Dictionary<ulong, AUParameter> _parameters = new();

    public AUParameterTree(params AUParameter[] parameters)
    {
        foreach (var p in parameters) _parameters[p.Address] = p;
    }

    public AUParameter? GetParameter(ulong address) => _parameters.TryGetValue(address, out var p) ? p : null;
}

public class AUAudioUnit
{
    public AUAudioUnit(AUParameterTree? tree) => ParameterTree = tree;
    public AUParameterTree? ParameterTree { get; }
}
