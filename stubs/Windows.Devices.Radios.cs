// Stand-in for Windows' Bluetooth API: the adapter's radio, for builds off Windows.
namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown,
    On,
    Off,
    Disabled
}

/// <summary>
/// Unlike Windows' Radio, which has no public constructor, this one is built with a fixed state.
/// </summary>
public sealed class Radio(RadioState state)
{
    public RadioState State => state;
}
