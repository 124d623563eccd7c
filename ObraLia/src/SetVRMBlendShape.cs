/*
 * A component whose Start and Update callbacks have empty bodies.
 */
using UnityEngine;
using VRM;

public class SetVRMBlendShape : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
