/*
 * Reply type for the entry-success notice; it decodes only the inherited success flag.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class NotifyEnterRoomSucceededResponse : CommonResponse
    {
    }
}
