/*
 * Reply type for the entry-failure notice; it holds only the inherited success flag.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class NotifyEnterRoomFailedResponse : CommonResponse
    {
    }
}
