// Stand-in for Sirenix.Serialization (Odin), which the mod imports but does not call: the namespace only.
namespace Sirenix.Serialization
{
    internal static class SerializationNamespace { }
}
