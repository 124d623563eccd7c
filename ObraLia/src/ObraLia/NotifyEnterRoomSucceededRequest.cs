/*
 * Body that reports a successful room entry to enter.php. JsonUtility sends room_id, nickname,
 * comment and user_id, while the ApiPath property stays out of the JSON.
 */
using System;
using Mirror;
using UnityEngine;

namespace ObraLia
{
    [Serializable]
    public class NotifyEnterRoomSucceededRequest : CommonRequest
    {
        public string room_id;
        public string nickname;
        public string comment;
        public string user_id;

        public NotifyEnterRoomSucceededRequest(string room_id, string nickname, string comment, string user_id)
        {
            ApiPath = "enter.php";
            this.room_id = room_id;
            this.nickname = nickname;
            this.comment = comment;
            this.user_id = user_id;
        }
    }
}
