/*
 * Networked player component that keeps a static list of every instance on this process and hides
 * the camera of remote players. It sends the local player's nickname and Dissonance voice id to
 * the server as synced variables. On the local player, OnStartLocalPlayer sends the nickname at
 * once and the voice id one second later. The server writes the SyncVars, and the hooks copy new
 * values onto the matching list entry.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class MirrorPlayerTest : NetworkBehaviour
{
    //　プレイヤーリスト
    static public List<MirrorPlayerTest> PlayerList = new List<MirrorPlayerTest>();

    [SerializeField]
    private Camera myCamera;

    //NetworkIdentity取得用
    private NetworkIdentity networkIdentity;

    [SyncVar(hook = nameof(OnPlayerNameChanged))]
    public string playerName;

    [SyncVar(hook = nameof(OnPlayerDissonanceIdChanged))]
    public string dissonanceId;

    void Start()
    {
        networkIdentity = GetComponent<NetworkIdentity>();

        // The Contains check keeps each instance listed once; OnDestroy removes it again.
        if (!PlayerList.Contains(this))
        {
            PlayerList.Add(this);
        }
        if (isLocalPlayer)
        {
            //自プレイヤー
            Debug.Log("This is the local player.");
            return;
        }

        Debug.Log("This is a remote player.");
        // Only the local player's camera stays active, so each client renders from its own player.
        myCamera.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (PlayerList.Contains(this))
        {
            PlayerList.Remove(this);
         }

    }

    // プレイヤー名を設定する
    public void SetPlayerName(string name)
    {
        // Only the local player's object may send this Command, so calls on other players' objects
        // do nothing here.
        if (isLocalPlayer) // ローカルプレイヤーが実行
        {
            CmdSetPlayerName(name);
        }
    }

    // プレイヤー名を設定する
    [Command]
    void CmdSetPlayerName(string name)
    {
        playerName = name;
    }




    public override void OnStartLocalPlayer()
    {
        /*
         * Override from MirrorをOnStartLocalPlayerに書き換えただけ
         * シーン起動後に呼ばれる
         * ローカルプレイヤーの設定。
         * ホストがスタートしているときは、自分だけしか呼ばれないので注意。
         */
        base.OnStartLocalPlayer();
        // The nickname comes from the text field of SimpleMultiplayerController, so that instance
        // must exist before the local player starts.
        SetPlayerName(SimpleMultiplayerController.instance.MyNickName);
        StartCoroutine(DelayOneSecond());
    }


    private IEnumerator DelayOneSecond()
    {
        // Gives Dissonance time to set its local player name.
        yield return new WaitForSeconds(1.0f);
        CmdSetDissonanceId(DissonanceTextChat.instance.GetDissonanceName());
    }

    // SyncVars change on the server, so the voice id reaches it through a Command.
    [Command]
    void CmdSetDissonanceId(string id)
    {
        dissonanceId = id;
    }


    //SyncVarでplayerNameが更新されたときのプラグインが呼んでくれる（ここから、独自で作ったPlayerManagerのplayerNameに反映させている）
    private void OnPlayerNameChanged(string oldName, string newName)
    {
        Debug.Log($"Player name changed from {oldName} to {newName}");

        //判別不要だが、今後Serverだけで名前を変更させたり、特定の人だけを変更させる処理をいれるかもしれないので、残しておく。
        //現状はこの処理は、全てのクライアントで実行されている。
        MirrorPlayerTest playerManager = PlayerList.Find(p => p.networkIdentity.netId == networkIdentity.netId);
        // The search matches by netId, which normally finds this same instance, and writes the new
        // value onto it.
        if (playerManager != null)
        {
            playerManager.playerName = newName;
        }
    }

    private void OnPlayerDissonanceIdChanged(string oldId, string newId)
    {
        Debug.Log($"Player DissonanceId changed from {oldId} to {newId}");

        MirrorPlayerTest playerManager = PlayerList.Find(p => p.networkIdentity.netId == networkIdentity.netId);
        if (playerManager != null)
        {
            playerManager.dissonanceId = newId;
        }
    }
}
