/*
 * Three Mirror messages that together carry one image: a start with the total size, any number of
 * byte chunks, then an end marker.
 */
using Mirror;

namespace ObraLia
{
    /// <summary>画像送信の開始 (総バイト数)</summary>
    public struct StartImageBytesMessage : NetworkMessage
    {
        public int totalBytes;
    }

    /// <summary>画像の一部</summary>
    public struct ReceiveImageBytesMessage : NetworkMessage
    {
        public byte[] chunk;
    }

    /// <summary>画像送信の終了</summary>
    public struct EndOfImageBytesMessage : NetworkMessage
    {
    }
}
