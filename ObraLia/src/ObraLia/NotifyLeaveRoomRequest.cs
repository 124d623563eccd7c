/*
 * Body for the room-leave notice posted to exit.php, carrying room_id, user_id and chat as JSON
 * fields.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class NotifyLeaveRoomRequest : CommonRequest
    {
        public string room_id;
        public string user_id;
        public string chat;

        public NotifyLeaveRoomRequest(string room_id, string user_id, string chat)
        {
            ApiPath = "exit.php";
            this.room_id = room_id;
            this.user_id = user_id;
            this.chat = chat;
        }
    }
}
