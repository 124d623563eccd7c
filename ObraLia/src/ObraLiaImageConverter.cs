/*
 * Copies an image file's raw bytes into memory with one context-menu action, then writes them
 * unchanged to outputImage.png in a configured directory with another. Load must run first,
 * because the cached array is the only state the two actions share. Nothing is decoded or
 * re-encoded, so the output is PNG only if the input already was.
 */
using System;
using System.IO;
using UnityEngine;

public class ObraLiaImageConverter : MonoBehaviour
{
    [SerializeField] private string imagePath;
    [SerializeField] private string outputDirectory;

    private byte[] cachedImageBytes;

    [ContextMenu("Load Image and Cache Bytes")]
    public void LoadImageAndCacheBytes()
    {
        // A missing file leaves any earlier cache in place, so a later save still writes the
        // previously loaded bytes.
        if (File.Exists(imagePath))
        {
            cachedImageBytes = File.ReadAllBytes(imagePath);
            Debug.Log("Loaded image and cached bytes. Size: " + cachedImageBytes.Length);
        }
        else
        {
            Debug.LogError("Image file not found at path: " + imagePath);
        }
    }

    [ContextMenu("Convert Bytes to Image and Save")]
    public void ConvertBytesToImageAndSave()
    {
        // An empty input file gives length zero and is rejected here, just like a never-run load.
        if (cachedImageBytes != null && cachedImageBytes.Length > 0)
        {
            string fullPath = Path.Combine(outputDirectory, "outputImage.png");
            try
            {
                // Overwrites any existing outputImage.png; failures such as a missing directory
                // are logged, not rethrown.
                File.WriteAllBytes(fullPath, cachedImageBytes);
                Debug.Log("Saved image at path: " + fullPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to save image: " + ex.Message);
            }
        }
        else
        {
            Debug.LogError("No image bytes cached. Please run 'Load Image and Cache Bytes' first.");
        }
    }
}
