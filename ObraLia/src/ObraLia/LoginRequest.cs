/*
 * Login body; its public id and pwd fields become the JSON posted to login.php.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public class LoginRequest : CommonRequest
    {   
        public string id;
        public string pwd;

        public LoginRequest (string id, string pwd)
        {
            ApiPath = "login.php";
            this.id = id;
            this.pwd = pwd;
        }   
    }
}
