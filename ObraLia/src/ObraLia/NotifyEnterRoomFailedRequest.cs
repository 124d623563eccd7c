/*
 * Body that reports a failed room entry to waiting.php, with room_id, reason and user_id as JSON
 * fields.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class NotifyEnterRoomFailedRequest : CommonRequest
    {
        public string room_id;
        public string reason;
        public string user_id;

        public NotifyEnterRoomFailedRequest(string room_id, string reason, string user_id)
        {
            ApiPath = "waiting.php";
            this.room_id = room_id;
            this.reason = reason;
            this.user_id = user_id;
        }
    }
}
