/*
 * Places each player object on a circle around the world origin, facing the centre. The layout
 * reruns whenever the network manager reports a change in player count. It subscribes in Start and
 * unsubscribes in OnDestroy, so networkManager must be assigned beforehand.
 */
using UnityEngine;
using Mirror;

public class CircleSpawner : MonoBehaviour
{
    public float radius = 5f;
    public CustomNetworkManager networkManager;


    void Start()
    {
        // プレイヤー数が変更されたときにプレイヤーを再配置
        networkManager.OnPlayerCountChanged += UpdatePlayerPositions;
    }



    void OnDestroy()
    {
        networkManager.OnPlayerCountChanged -= UpdatePlayerPositions;
    }

    private void UpdatePlayerPositions()
    {
        // プレイヤー数を取得
        int playerCount = NetworkServer.connections.Count;
        int index = 0;

        Debug.Log($"プレイヤーの再配置 playerCount={playerCount}");

        foreach (var conn in NetworkServer.connections) {
            if (conn.Value.identity != null)
            {
                // 各プレイヤーの位置を計算して移動
                float angle = index * 360f / playerCount;
                Vector3 pos = Quaternion.Euler(0, angle, 0) * Vector3.forward * radius;
                conn.Value.identity.transform.position = pos;

                // 中心方向を向く
                Vector3 centerDirection = (Vector3.zero - pos);
                conn.Value.identity.transform.rotation = Quaternion.LookRotation(centerDirection);

                index++;
            }
        }
    }
}
