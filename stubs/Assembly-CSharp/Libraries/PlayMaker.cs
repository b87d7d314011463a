/*
 * Stand-in for PlayMaker: state machines of named states, each with actions and event
 * transitions. A PlayMakerFSM enters its start state on Start. Entering a state runs its actions'
 * OnEnter in order; unfinished actions get OnUpdate each frame; once every action of the state has
 * finished the machine sends itself FINISHED. SendEvent follows the active state's transition of
 * that name; SetState enters the named state directly.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    private Fsm fsm = new();

    public Fsm Fsm { get => fsm; set { fsm = value; fsm.Owner = this; } }
    public string FsmName { get => fsm.Name; set => fsm.Name = value; }
    public FsmState[] FsmStates => fsm.States;
    public FsmVariables FsmVariables => fsm.Variables;
    public string ActiveStateName => fsm.ActiveStateName;

    private void Awake()
    {
        // A copied object shares the original's machine until it gets its own.
        if (fsm.Owner != null && fsm.Owner != this) fsm = fsm.Copy();
        fsm.Owner = this;
    }

    private void Start()
    {
        if (fsm.ActiveState == null) fsm.SetState(fsm.StartState);
    }

    private void Update() => fsm.Update();

    public void SendEvent(string eventName) => fsm.Event(eventName);

    public void SetState(string stateName) => fsm.SetState(stateName);
}

/// <summary>Relays 2D physics messages to the scene's machines; here it only has to exist.</summary>
public class PlayMakerUnity2d : MonoBehaviour { }

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public string Name { get; set; } = "FSM";
        public string StartState { get; set; }
        public FsmState[] States { get; set; } = new FsmState[0];
        public FsmVariables Variables { get; set; } = new();
        public PlayMakerFSM Owner { get; internal set; }
        public GameObject GameObject => Owner != null ? Owner.gameObject : null;
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name ?? "";

        public FsmState GetState(string stateName) => States.FirstOrDefault(s => s.Name == stateName);

        public void Event(string eventName)
        {
            var transition = ActiveState?.Transitions.FirstOrDefault(t => t.EventName == eventName);
            if (transition != null) SetState(transition.ToState);
        }

        public void SetState(string stateName)
        {
            var state = GetState(stateName);
            if (state == null) return;
            if (ActiveState != null) foreach (var action in ActiveState.Actions) action.OnExit();
            ActiveState = state;
            foreach (var action in state.Actions)
            {
                action.Fsm = this;
                action.Finished = false;
                action.OnEnter();
                if (ActiveState != state) return;
            }
            FinishIfDone(state);
        }

        internal void Update()
        {
            var state = ActiveState;
            if (state == null) return;
            foreach (var action in state.Actions.Where(a => !a.Finished))
            {
                action.OnUpdate();
                if (ActiveState != state) return;
            }
            FinishIfDone(state);
        }

        private void FinishIfDone(FsmState state)
        {
            if (ActiveState == state && state.Actions.All(a => a.Finished)) Event("FINISHED");
        }

        /// <summary>A machine of the same states, actions and variables, not yet started.</summary>
        internal Fsm Copy()
        {
            var copy = (Fsm)MemberwiseClone();
            copy.ActiveState = null;
            copy.Variables = new FsmVariables { BoolVariables = Variables.BoolVariables.Select(b => new FsmBool { Name = b.Name, Value = b.Value }).ToArray() };
            copy.States = States.Select(s => new FsmState
            {
                Name = s.Name,
                Transitions = s.Transitions,
                Actions = s.Actions.Select(a => (FsmStateAction)a.Clone()).ToArray(),
            }).ToArray();
            return copy;
        }
    }

    public class FsmState
    {
        public string Name { get; set; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
    }

    public class FsmTransition
    {
        public string EventName { get; set; }
        public string ToState { get; set; }
    }

    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; internal set; }
        public GameObject Owner => Fsm?.GameObject;
        public bool Finished { get; internal set; }

        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnExit() { }

        public void Finish() => Finished = true;

        internal object Clone() => MemberwiseClone();
    }

    public class FsmEvent
    {
        public string Name { get; }

        public FsmEvent(string name) { Name = name; }
    }

    public abstract class NamedVariable
    {
        public string Name { get; set; }
    }

    public class FsmBool : NamedVariable { public bool Value { get; set; } }
    public class FsmInt : NamedVariable { public int Value { get; set; } }
    public class FsmFloat : NamedVariable { public float Value { get; set; } }
    public class FsmString : NamedVariable { public string Value { get; set; } }
    public class FsmGameObject : NamedVariable { public GameObject Value { get; set; } }

    public class FsmVariables
    {
        public FsmBool[] BoolVariables { get; set; } = new FsmBool[0];
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    /// <summary>The target object of an action: the machine's owner, or the given object.</summary>
    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; }
    }

    public enum EventTarget { Self, GameObject }

    public class FsmEventTarget
    {
        public EventTarget target;
        public FsmOwnerDefault gameObject;
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Shows the boss's title card as the fight begins.</summary>
    public class DisplayBossTitle : FsmStateAction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            var title = AreaTitle.UnsafeInstance;
            if (title != null) title.gameObject.SetActive(true);
            Finish();
        }
    }
}
