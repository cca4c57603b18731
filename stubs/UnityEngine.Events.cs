// Stand-in for Unity's events and for the editor's tool that serialises listeners into them.
// Persistent (serialised) listeners are what a clone keeps, with their states; runtime listeners are
// not cloned, and RemoveAllListeners leaves the persistent ones in place.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        private class PersistentCall
        {
            public Delegate Action;
            public UnityEventCallState State;
        }

        private List<PersistentCall> _persistent = new List<PersistentCall>();
        private List<Delegate> _runtime = new List<Delegate>();

        public int GetPersistentEventCount() => _persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].State = state;

        public void RemoveAllListeners() => _runtime.Clear();

        internal void AddPersistentListener(Delegate action) =>
            _persistent.Add(new PersistentCall { Action = action, State = UnityEventCallState.RuntimeOnly });

        protected void AddRuntimeListener(Delegate action) => _runtime.Add(action);

        /// <summary>The listeners that run: persistent ones not switched off, then runtime ones.</summary>
        protected IEnumerable<Delegate> Calls() =>
            _persistent.Where(c => c.State != UnityEventCallState.Off).Select(c => c.Action).Concat(_runtime).ToList();

        internal UnityEventBase Clone()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy._persistent = _persistent.Select(c => new PersistentCall { Action = c.Action, State = c.State }).ToList();
            copy._runtime = new List<Delegate>();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddRuntimeListener(call);

        public void Invoke()
        {
            foreach (UnityAction call in Calls())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddRuntimeListener(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls())
                call(arg0);
        }
    }
}

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        /// <summary>
        /// Unity keeps UnityEventTools in its editor assembly, which player builds do not include;
        /// this stub can be called at runtime.
        /// </summary>
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) =>
            unityEvent.AddPersistentListener(call);
    }
}
