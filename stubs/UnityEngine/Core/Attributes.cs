/* Stand-in for the Unity engine: the attributes that the game's classes carry. */
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
