// Stand-in for the Unity engine (UnityEngine.Rendering): plain rendering enums for running the plugin without Unity.
namespace UnityEngine.Rendering;

public enum IndexFormat
{
    UInt16,
    UInt32
}

public enum ShadowCastingMode
{
    Off,
    On
}
