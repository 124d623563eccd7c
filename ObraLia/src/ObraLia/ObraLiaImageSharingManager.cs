/*
 * Sends a background image from the server to clients over Mirror by splitting its bytes into
 * chunks, one RPC per chunk, with a pause between chunks. One path broadcasts to all clients with
 * ClientRpc from a coroutine. The other sends to a single connection with TargetRpc when a player
 * joins and the background comes from a local file. Receivers add chunks to one shared buffer,
 * report progress through OnImageReceived, and on the end message decode the buffer into a Sprite
 * and set it as the background. On the server, registered message handlers accept a client upload
 * the same way but only from the connection that started it. Images over 10 MB are downscaled and
 * re-encoded as PNG before sending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaImageSharingManager : NetworkBehaviour
    {
        /// <summary>
        /// Limit of 10 MB, compared against byte counts for both outgoing images and declared
        /// upload sizes.
        /// </summary>
        private const float MAX_IMAGE_SIZE = 10 * 1024 * 1024;
        /// <summary>
        /// Files over 100 MB start resizing at 0.1 scale instead of full size.
        /// </summary>
        private const float INITIAL_RESIZE_THRESHOLD = 100 * 1024 * 1024;
        private const float RESIZE_STEP = 0.95f;
        private const float INITIAL_RESIZE_FACTOR = 0.1f;
        /// <summary>
        /// Caps the resize passes; after the last pass the result is returned even if it is still
        /// over the limit.
        /// </summary>
        private const int MAX_RESIZE_ATTEMPTS = 10;


        /// <summary>
        /// Example: a 25,000-byte image goes out as chunks of 9,000, 9,000 and 7,000 bytes, which
        /// takes three RPCs and about 0.3 s at a 0.1 s interval.
        /// </summary>
        [SerializeField] int bytesPerRpcCall = 9000;
        [SerializeField] private string originalImagePath;
        /// <summary>
        /// One buffer shared by the broadcast, targeted and upload receive paths; each start
        /// message clears it.
        /// </summary>
        private List<byte> receivedBytes = new List<byte>();

        [SerializeField] private float callingRpcInterval = 0.1f;

        private float receiveProgress;
        private int totalReceiveBytes;
        /// <summary>
        /// Send progress per connection id; an entry is removed once its transfer reaches 1.
        /// </summary>
        private Dictionary<string, float> sendProgresses = new Dictionary<string, float>();
        public event Action<string, float> OnImageSend;
        public event Action<float> OnImageReceived;

        private float progress;

        /// <summary>
        /// Server side: the connection that owns the current upload; null means no upload is in
        /// progress.
        /// </summary>
        private NetworkConnection imageSenderConnection;

        private void Start()
        {
            // Subscribed here and removed in OnDestroy, so each new player gets the current local
            // background.
            ObraLiaNetworkManager.instance.OnNewPlayerJoined += SendImageToPlayer;
        }

        private void OnDestroy()
        {
            ObraLiaNetworkManager.instance.OnNewPlayerJoined -= SendImageToPlayer;
        }

        /// <summary>
        /// Runs only on an active server while the background is a local file. It reads the whole
        /// file, shrinks it if needed, and streams it to the joining connection alone.
        /// </summary>
        private async void SendImageToPlayer(NetworkConnectionToClient conn)
        {
            if (NetworkServer.active && ObraLiaBackgroundManager.instance.UsingLocalFile)
            {
                byte[] imageData = File.ReadAllBytes(ObraLiaBackgroundManager.instance.GetCurrentLocalFilePath());

                if (imageData.Length > MAX_IMAGE_SIZE)
                {
                    imageData = ResizeImageToMaxSize(imageData);
                }

                var id = conn.connectionId.ToString();
                await SendImageBytesToPlayer(id, imageData, conn);
            }
        }

        private void UpdateSendProgress(string id, float progress)
        {
            // Listeners hear the value before the entry is removed, so they see the final 1.
            OnImageSend?.Invoke(id, progress);
            if (progress >= 1f)
            {
                sendProgresses.Remove(id);
            }
            else
            {
                sendProgresses[id] = progress;
            }
        }

        /// <summary>
        /// ContextMenu lets this be started from the component's Inspector menu.
        /// </summary>
        [ContextMenu("StartImageSharingToAllPlayers")]
        public void StartImageSharingToAllPlayers()
        {
            Debug.Log("StartImageSharingToAllPlayers path=" + originalImagePath);
            byte[] originalImageBytes = File.ReadAllBytes(originalImagePath);

            if (originalImageBytes.Length > MAX_IMAGE_SIZE)
            {
                originalImageBytes = ResizeImageToMaxSize(originalImageBytes);
            }

            StartCoroutine(SendImageBytesToAllPlayers(originalImageBytes));
        }

        private IEnumerator SendImageBytesToAllPlayers(byte[] imageBytes)
        {
            // Sent before any chunk so every client clears its buffer and learns the total size.
            RpcStartImageBytes(imageBytes.Length);

            for (int i = 0; i < imageBytes.Length; i += bytesPerRpcCall)
            {
                // Progress is taken before each chunk, so it never reaches 1 inside the loop. For
                // 25,000 bytes it reads 0, 0.36 and 0.72, then is set to 1 after the loop.
                progress = (float)i / imageBytes.Length;

                Debug.Log(
                    $"SendImageBytes {i}/{imageBytes.Length} ({Math.Round(progress * 100f)}%)");
                int chunkSize = Mathf.Min(bytesPerRpcCall, imageBytes.Length - i);
                byte[] chunk = new byte[chunkSize];
                Array.Copy(imageBytes, i, chunk, 0, chunkSize);
                RpcReceiveImageBytes(chunk);

                // WaitForSeconds waits in scaled game time between chunks.
                yield return new WaitForSeconds(callingRpcInterval);
            }

            progress = 1f;
            RpcEndOfImageBytes();
        }

        [ClientRpc]
        public void RpcStartImageBytes(int totalBytes)
        {
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = totalBytes;
        }

        [ClientRpc]
        public void RpcReceiveImageBytes(byte[] chunk)
        {
            receivedBytes.AddRange(chunk);
            // Fraction of the declared total received so far, for example 18,000 / 25,000 = 0.72.
            receiveProgress = (float)receivedBytes.Count / totalReceiveBytes;
            Debug.Log($"ReceiveImageBytes {receiveProgress}%");
            OnImageReceived?.Invoke(receiveProgress);
        }

        [ClientRpc]
        public void RpcEndOfImageBytes()
        {
            Debug.Log("EndOfImageBytes");
            // Decodes the whole buffer, then clears the shared state for the next transfer.
            var sprite = ConvertBytesToSprite(receivedBytes.ToArray());
            ObraLiaBackgroundManager.instance.UpdateBackground(sprite);
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = 0;

            OnImageReceived?.Invoke(1f);
        }

        /// <summary>
        /// Same chunking as the broadcast, but each RPC goes only to targetConnection and progress
        /// is reported per id. Task.Delay waits in real time, so Time.timeScale does not affect it.
        /// </summary>
        private async Task SendImageBytesToPlayer(string id, byte[] imageBytes, NetworkConnection targetConnection)
        {
            RpcStartImageBytes(targetConnection, imageBytes.Length);

            for (int i = 0; i < imageBytes.Length; i += bytesPerRpcCall)
            {
                progress = (float)i / imageBytes.Length;
                UpdateSendProgress(id, progress);

                Debug.Log(
                    $"SendImageBytes {i}/{imageBytes.Length} ({Math.Round(progress * 100f)}%) to player {targetConnection}");
                int chunkSize = Mathf.Min(bytesPerRpcCall, imageBytes.Length - i);
                byte[] chunk = new byte[chunkSize];
                Array.Copy(imageBytes, i, chunk, 0, chunkSize);
                RpcReceiveImageBytes(targetConnection, chunk);

                await Task.Delay(TimeSpan.FromSeconds(callingRpcInterval));
            }

            UpdateSendProgress(id, 1f);
            RpcEndOfImageBytes(targetConnection);
        }

        /// <summary>
        /// TargetRpc runs only on the client that owns the target connection.
        /// </summary>
        [TargetRpc]
        public void RpcStartImageBytes(NetworkConnection target, int totalBytes)
        {
            // Like the broadcast version, a new start clears any partial image already buffered.
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = totalBytes;
        }

        [TargetRpc]
        public void RpcReceiveImageBytes(NetworkConnection target, byte[] chunk)
        {
            receivedBytes.AddRange(chunk);
            receiveProgress = (float)receivedBytes.Count / totalReceiveBytes;
            Debug.Log($"ReceiveImageBytes {receiveProgress}%");
            OnImageReceived?.Invoke(receiveProgress);
        }

        [TargetRpc]
        public void RpcEndOfImageBytes(NetworkConnection target)
        {
            Debug.Log("EndOfImageBytes");
            var sprite = ConvertBytesToSprite(receivedBytes.ToArray());
            ObraLiaBackgroundManager.instance.UpdateBackground(sprite);
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = 0;

            OnImageReceived?.Invoke(1f);
        }

        public override void OnStartServer()
        {
            // Handlers are registered on server start for messages that clients send to the
            // server.
            NetworkServer.RegisterHandler<StartImageBytesMessage>(OnStartImageBytes);
            NetworkServer.RegisterHandler<ReceiveImageBytesMessage>(OnReceiveImageBytes);
            NetworkServer.RegisterHandler<EndOfImageBytesMessage>(OnEndOfImageBytes);
        }

        private void OnStartImageBytes(NetworkConnection conn, StartImageBytesMessage msg)
        {
            // A rejected start changes nothing, so any earlier transfer state stays as it is.
            if (msg.totalBytes < 0 || msg.totalBytes > MAX_IMAGE_SIZE)
            {
                Debug.LogWarning($"StartImageBytes rejected. totalBytes={msg.totalBytes}");
                return;
            }

            // A valid start from any connection takes ownership and discards any partial data
            // already buffered.
            imageSenderConnection = conn;
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = msg.totalBytes;
        }

        private void OnReceiveImageBytes(NetworkConnection conn, ReceiveImageBytesMessage msg)
        {
            // Chunks from connections other than the owner, and null chunks, are dropped silently.
            if (imageSenderConnection == null || conn != imageSenderConnection || msg.chunk == null)
            {
                return;
            }

            // The long cast keeps the sum from overflowing. Example: a declared 20,000 bytes with
            // 18,000 received and a 9,000-byte chunk gives 27,000, so the transfer is discarded
            // and ownership cleared; later chunks are ignored until a new start.
            if ((long)receivedBytes.Count + msg.chunk.Length > totalReceiveBytes)
            {
                Debug.LogWarning("ReceiveImageBytes exceeded declared size. Transfer discarded.");
                receivedBytes.Clear();
                receiveProgress = 0;
                totalReceiveBytes = 0;
                imageSenderConnection = null;
                return;
            }

            receivedBytes.AddRange(msg.chunk);
            receiveProgress = (float)receivedBytes.Count / totalReceiveBytes;
            Debug.Log($"ReceiveImageBytes {receiveProgress}%");
            OnImageReceived?.Invoke(receiveProgress);
        }

        private void OnEndOfImageBytes(NetworkConnection conn, EndOfImageBytesMessage msg)
        {
            if (imageSenderConnection == null || conn != imageSenderConnection)
            {
                return;
            }

            Debug.Log("EndOfImageBytes");
            // Decodes whatever was buffered and releases ownership so another connection can start
            // an upload.
            ObraLiaBackgroundManager.instance.UpdateBackground(ConvertBytesToSprite(receivedBytes.ToArray()));
            receivedBytes.Clear();
            receiveProgress = 0;
            totalReceiveBytes = 0;
            imageSenderConnection = null;

            OnImageReceived?.Invoke(1f);
        }

        private Sprite ConvertBytesToSprite(byte[] imageBytes)
        {
            Debug.Log("ConvertBytesToSprite");
            Texture2D texture = new Texture2D(2, 2);
            // LoadImage replaces the 2x2 placeholder with the decoded image's size. The zero pivot
            // anchors the sprite at its bottom-left corner.
            texture.LoadImage(imageBytes);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }

        /// <summary>
        /// Input at or under 10 MB comes back unchanged because the loop never runs. Otherwise each
        /// pass scales the original texture by the current factor and measures its PNG size: 1.0,
        /// 0.95, about 0.90 and so on, down to about 0.63 on the tenth pass. Over 100 MB the passes
        /// run from 0.1 to about 0.063 instead.
        /// </summary>
        private byte[] ResizeImageToMaxSize(byte[] originalImageBytes)
        {
            Debug.Log($"Starting image resize. Original size: {originalImageBytes.Length / (1024.0f * 1024.0f):F2} MB");

            Texture2D originalTexture = new Texture2D(2, 2);
            originalTexture.LoadImage(originalImageBytes);

            float resizeFactor = originalImageBytes.Length > INITIAL_RESIZE_THRESHOLD
                ? INITIAL_RESIZE_FACTOR
                : 1.0f;

            byte[] resizedImageBytes = originalImageBytes;
            int attempts = 0;

            while (resizedImageBytes.Length > MAX_IMAGE_SIZE && attempts < MAX_RESIZE_ATTEMPTS)
            {
                Debug.Log(
                    $"Current size: {resizedImageBytes.Length / (1024.0f * 1024.0f):F2} MB, still above target size of {10:F2} MB. Continuing resize...");

                // Each pass scales the original dimensions, not the previous pass's result, so the
                // factors do not compound on the image.
                int newWidth = Mathf.FloorToInt(originalTexture.width * resizeFactor);
                int newHeight = Mathf.FloorToInt(originalTexture.height * resizeFactor);

                Texture2D resizedTexture = ResizeTexture(originalTexture, newWidth, newHeight);
                resizedImageBytes = resizedTexture.EncodeToPNG();
                // Textures are Unity objects and must be destroyed explicitly; each pass frees its
                // own after encoding.
                Destroy(resizedTexture);
                resizeFactor *= RESIZE_STEP;

                attempts++;
                Debug.Log(
                    $"After resize iteration, new size: {resizedImageBytes.Length / (1024.0f * 1024.0f):F2} MB");
            }

            Destroy(originalTexture);
            Debug.Log($"Finished image resize. New size: {resizedImageBytes.Length / (1024.0f * 1024.0f):F2} MB");
            return resizedImageBytes;
        }

        private Texture2D ResizeTexture(Texture2D source, int newWidth, int newHeight)
        {
            // Blits the source into a temporary render texture of the target size with bilinear
            // filtering. The RT must be active before ReadPixels, which copies from the active
            // render target. It is deactivated and released afterwards.
            RenderTexture rt = RenderTexture.GetTemporary(newWidth, newHeight);
            rt.filterMode = FilterMode.Bilinear;
            RenderTexture.active = rt;

            Graphics.Blit(source, rt);
            Texture2D result = new Texture2D(newWidth, newHeight);
            result.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
            result.Apply();

            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            return result;
        }
    }
}
