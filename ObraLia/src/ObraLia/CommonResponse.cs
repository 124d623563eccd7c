/*
 * Base for API replies; JsonUtility fills success from the reply's JSON.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public abstract class CommonResponse
    {
        public bool success;
    }
}
