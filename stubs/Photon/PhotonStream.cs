// Stand-in for Photon PUN's PhotonStream and PhotonMessageInfo (Photon.Pun): a plain replacement so the
// plugin runs here. A stream is an ordered list of values: what one OnPhotonSerializeView writes
// (ToArray) another reads back (new PhotonStream(false, data)) in the same order.
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun;

public class PhotonStream
{
    readonly List<object> data;
    int readIndex;

    public PhotonStream(bool write, object[] incomingData)
    {
        IsWriting = write;
        data = incomingData == null ? new List<object>() : new List<object>(incomingData);
    }

    public bool IsWriting { get; }
    public int Count => data.Count;

    public void SendNext(object obj) => data.Add(obj);

    public object ReceiveNext() => data[readIndex++];

    public object[] ToArray() => data.ToArray();
}

public readonly struct PhotonMessageInfo
{
    readonly int timeInt;

    public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
    {
        Sender = player;
        timeInt = timestamp;
        photonView = view;
    }

    public Player Sender { get; }
    public PhotonView photonView { get; }
    public double SentServerTime => (uint)timeInt / 1000.0;
}
