/*
 * Stand-in for InControl: named actions of an action set, each a one-axis control that is pressed
 * or not. A new state given with SetState takes effect on the next frame that reads the control,
 * which then reports the edge (WasPressed, WasReleased) for that frame only.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InControl
{
    public class OneAxisInputControl
    {
        private bool next, current, previous;
        private int frame = -1;

        public void SetState(bool pressed) => next = pressed;

        private bool Now(bool edgeOf)
        {
            if (Time.frameCount != frame) { frame = Time.frameCount; previous = current; current = next; }
            return edgeOf ? current && !previous : current;
        }

        public bool IsPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Now(false); }
        public bool WasPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Now(true); }
        public bool WasReleased { [MethodImpl(MethodImplOptions.NoInlining)] get => !Now(false) && previous; }
    }

    public class PlayerAction : OneAxisInputControl
    {
        public string Name { get; }

        public PlayerAction(string name) { Name = name; }
    }

    public abstract class PlayerActionSet
    {
        protected PlayerAction CreatePlayerAction(string name) => new(name);
    }
}
