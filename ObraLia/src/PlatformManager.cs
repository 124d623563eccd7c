/*
 * Holds two inspector-editable GameObject lists, labelled for iOS and for Android. Its Awake body
 * is empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlatformManager : MonoBehaviour
{
    private void Awake()
    {
    }

    [SerializeField, Header("iOSの時に無効化するオブジェクト")]
    private List<GameObject> OnIosDisableObject = new List<GameObject>();

    [SerializeField, Header("Androidの時に無効化するオブジェクト")]
    private List<GameObject> OnAndroidDisableObject = new List<GameObject>();
}
