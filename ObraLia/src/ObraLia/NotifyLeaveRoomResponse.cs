/*
 * Reply type for the leave notice; it carries just the inherited success flag.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class NotifyLeaveRoomResponse : CommonResponse
    {
    }
}
