/*
 * Holds a name with a float value, both given to the constructor and writable afterwards.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using VRM;

namespace ObraLia
{
    public class Clips
    {
        public string Name { get; set; }
        public float Value { get; set; }
        public Clips(string name, float value)
        {
            Name = name;
            Value = value;
        }
    }
}
