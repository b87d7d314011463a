/* Stand-in for the Unity engine: UnityEngine.Events, the listener lists that game objects raise.
   Here no code adds a listener, so raising an event calls no one. */
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        public void Invoke() { }
    }
}
