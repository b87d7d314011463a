/*
 * Stand-in for InControl: named actions of an action set, each a one-axis control that is pressed
 * or not. Like InControl, which updates every control each frame, a state given with SetState holds
 * from the next frame on, and the edge (WasPressed, WasReleased) shows during that frame only.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InControl
{
    public class OneAxisInputControl
    {
        private bool state, atSet, beforeSet;
        private int setFrame = -1;

        public void SetState(bool pressed)
        {
            int f = Time.frameCount;
            if (f != setFrame) { beforeSet = At(f - 1); atSet = At(f); setFrame = f; }
            state = pressed;
        }

        private bool At(int frame) => frame > setFrame ? state : frame == setFrame ? atSet : beforeSet;

        private bool Now(bool edgeOf) => edgeOf ? At(Time.frameCount) && !At(Time.frameCount - 1) : At(Time.frameCount);

        public bool IsPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Now(false); }
        public bool WasPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Now(true); }
        public bool WasReleased { [MethodImpl(MethodImplOptions.NoInlining)] get => !Now(false) && At(Time.frameCount - 1); }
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
