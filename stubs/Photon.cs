// Stand-in for the Photon network library: the event and send types the mods pass around.
// There is no server here; REPOLib's stand-in hands raised events to the host.
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public object? CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new() { Reliability = true };

        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}
