// Stand-in for Photon PUN's PhotonView, PhotonTransformView, MonoBehaviourPun(Callbacks), [PunRPC] and their
// enums (Photon.Pun): a plain replacement so the plugin runs here. Offline, the one local player owns every
// view, and an RPC runs the named [PunRPC] method of the view's components right here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute
{
}

public enum RpcTarget
{
    All,
    Others,
    MasterClient,
    AllBuffered,
    OthersBuffered,
    AllViaServer,
    AllBufferedViaServer
}

public enum ViewSynchronization
{
    Off,
    ReliableDeltaCompressed,
    Unreliable,
    UnreliableOnChange
}

public interface IPunObservable
{
    void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
}

public sealed class PhotonView : MonoBehaviour
{
    static int lastViewID = 1000;
    // Private and unserialized, so a copy made by Instantiate gets an id of its own.
    int viewID;

    public List<Component> ObservedComponents;
    public ViewSynchronization Synchronization;

    internal static int NextViewID() => ++lastViewID;

    // A view that was given no id takes a fresh one when first asked.
    public int ViewID
    {
        get => viewID != 0 ? viewID : viewID = NextViewID();
        set => viewID = value;
    }

    public object[] InstantiationData { get; set; }
    public Player Owner => PhotonNetwork.MasterClient;
    public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

    // Offline every peer is this one: All, MasterClient and the buffered/via-server forms run here,
    // Others reach nobody.
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered)
        {
            return;
        }
        PhotonMessageInfo info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
        foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC)))
                    {
                        continue;
                    }
                    ParameterInfo[] declared = method.GetParameters();
                    object[] arguments = declared.Length == parameters.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray()
                        : parameters;
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                }
            }
        }
    }
}

public class MonoBehaviourPun : MonoBehaviour
{
    PhotonView view;

    public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();
}

public class MonoBehaviourPunCallbacks : MonoBehaviourPun
{
    // Offline the master never changes, so nothing calls this here; subclasses extend it.
    public virtual void OnMasterClientSwitched(Player newMasterClient)
    {
    }
}

public class PhotonTransformView : MonoBehaviour
{
}
