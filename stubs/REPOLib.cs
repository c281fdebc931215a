// Stand-in for REPOLib's networked events. A raised event goes to the host program through Sent,
// since there is no network here.
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseMasterClient = new() { Receivers = ReceiverGroup.MasterClient };
    }

    public class NetworkedEvent
    {
        public static Action<NetworkedEvent, object, RaiseEventOptions, SendOptions>? Sent;

        public NetworkedEvent(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent?.Invoke(this, eventContent, raiseEventOptions, sendOptions);
        }
    }
}
