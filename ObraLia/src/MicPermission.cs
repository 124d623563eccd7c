/*
 * A component whose Start method is empty, so it does nothing.
 */
using UnityEngine;

public class MicPermission : MonoBehaviour
{
    void Start()
    {
    }
}
