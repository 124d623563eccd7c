/*
 * Login reply decoded by JsonUtility, whose fields match the JSON keys; the constants are strings
 * that failed_reason can be compared against.
 */
using System;
using UnityEngine;

namespace ObraLia
{
    [Serializable]
    public class LoginResponse : CommonResponse
    {
        public string reserved_date;
        public string room_id;
        public bool is_staff;
        public string user_id;
        public string failed_reason;
        
        public const string FailedReason_Login_Failed = "Login_Failed";
        public const string FailedReason_Unknown = "Unknown";
        
    }
}
