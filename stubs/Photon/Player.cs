// Stand-in for Photon Realtime's Player (Photon.Realtime): a plain replacement so the plugin runs here.
// Offline there is one: the local player, actor number 1, who is also the master client.
using Photon.Pun;

namespace Photon.Realtime;

public class Player
{
    public Player(int actorNumber, string nickName)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
    }

    public int ActorNumber { get; }
    public string NickName { get; set; }
    public bool IsMasterClient => this == PhotonNetwork.MasterClient;
}
