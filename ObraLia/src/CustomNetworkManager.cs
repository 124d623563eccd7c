/*
 * Extends the Noble Connect network manager so that Mirror's host, client and server callbacks
 * also raise public Action fields that other components subscribe to, such as the circle layout
 * listening for player-count changes. Each override raises its events only after the base call,
 * and every invoke uses ?., so an event with no subscriber is skipped. Because these are plain
 * Action fields rather than events, any code holding the manager can replace the whole handler
 * list with =.
 */
using System;
using Mirror;
using UnityEngine;
using NobleConnect.Mirror; // Noble Connect Mirror用の名前空間

public class CustomNetworkManager : NobleNetworkManager
{
    // プレイヤー数が変更されたときに呼び出されるイベント
    public Action OnPlayerCountChanged;

    // クライアントが接続成功したときに呼び出されるイベント
    public Action OnClientConnected;

    // クライアントとしての切断イベント
    public Action OnClientDisconnected;

    // 新規プレイヤーが追加されたときに呼び出されるイベント
    public Action<NetworkConnectionToClient> OnNewPlayerJoined;

    // プレイヤーが退出したときに呼び出されるイベント
    public Action<NetworkConnectionToClient> OnPlayerLeft;

    public override void Start()
    {
        base.Start();
    }

    // サーバー開始後の処理を追加する場合は、以下のようにオーバーライドして呼び出せられる
    public override void OnStartHost()
    {
        base.OnStartHost();

        Debug.Log("Host has started.");
    }
    public override void OnStopHost()
    {
        base.OnStopHost();

        Debug.Log("Host has stopped.");
    }

    public override void OnClientConnect()
    {
        Debug.Log("クライアントとして接続された");
        base.OnClientConnect();
        OnClientConnected?.Invoke();
    }

    public override void OnClientDisconnect()
    {
        Debug.Log("クライアントとして切断された");
        base.OnClientDisconnect();
        OnClientDisconnected?.Invoke();
    }



    // サーバー上でプレイヤーが追加されたときの通知
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // The base call runs before the events, so handlers run only after the base has handled
        // the new player.
        base.OnServerAddPlayer(conn);

        // プレイヤー数が変更されたことをイベントに通知
        OnPlayerCountChanged?.Invoke();
        OnNewPlayerJoined?.Invoke(conn);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        base.OnServerDisconnect(conn);
        OnPlayerCountChanged?.Invoke();
        OnPlayerLeft?.Invoke(conn);
    }
}
