/*
 * Wraps a coroutine so that each step runs with RepeatFlow.Current and MarkEventFlow.Current set
 * to this flow's scopes, then restores the previous values. Yielded nested enumerators are wrapped
 * too, inheriting the scopes and one more level of depth. A scope's Pending count rises once per
 * entered flow and falls again in Dispose. A flow ends when its inner enumerator finishes or
 * throws, or when either scope is no longer alive.
 */
using System;
using System.Collections;
using BepInEx.Logging;

namespace AlroTec {
    // Runtime graphs share one field save; a coroutine must not observe another
    // graph's list repeat/mark state merely because the enumerator was created earlier.
    internal sealed class NodeFlowEnumerator : IEnumerator, IDisposable {
        private IEnumerator _inner; private object _current;
        private RepeatScope _repeat; private MarkFlowContext _mark;
        private bool _entered; private int _depth;
        private NodeFlowEnumerator(IEnumerator inner, RepeatScope repeat,
            MarkFlowContext mark) { _inner=inner; _repeat=repeat; _mark=mark; }
        internal static IEnumerator Wrap(IEnumerator inner, RepeatScope repeat,
            MarkFlowContext mark) {
            if(inner==null)return null;
            NodeFlowEnumerator flow=inner as NodeFlowEnumerator;
            // An existing flow is returned rather than wrapped twice. Its scopes are filled in
            // only where they are unset and only before its first step.
            if(flow==null)return new NodeFlowEnumerator(inner,repeat,mark);
            if(!flow._entered){
                if(flow._repeat==null)flow._repeat=repeat;
                if(flow._mark==null)flow._mark=mark;
            }
            return flow;
        }
        public object Current{get{return _current;}}
        public bool MoveNext() {
            if(_inner==null)return false;
            // A dead scope stops the flow before the inner enumerator advances, and releases it.
            if((_repeat!=null && !_repeat.Alive) || (_mark!=null && !_mark.Alive)){
                Dispose(); return false;
            }
            // Pending rises once, on the first step. Dispose lowers it only when _entered is set,
            // so the two always balance.
            if(!_entered){_entered=true;if(_repeat!=null)_repeat.Pending++;if(_mark!=null)_mark.Pending++;}
            RepeatScope previous=RepeatFlow.Current;
            MarkFlowContext previousMark=MarkEventFlow.Current;
            // Scopes are set before the inner step runs, so code inside sees this flow's context.
            // The finally block restores the outer flow's context.
            RepeatFlow.Current=_repeat; MarkEventFlow.Current=_mark;
            try {
                if(!_inner.MoveNext()){Dispose();return false;}
                object yielded=_inner.Current;
                IEnumerator nested=yielded as IEnumerator;
                // The self-yield and depth guard applies only when there is a mark context. A
                // child of a depth-0 flow gets depth 1, and a flow at depth 512 fails when it
                // yields a nested enumerator.
                if(_mark!=null && nested!=null && (nested==this || nested==_inner || _depth>=512)){
                    _mark.Fail("Coroutine nesting exceeded 512 or yielded itself. Check mark execution loops.");
                    Dispose();return false;
                }
                _current=nested==null?yielded:Wrap(nested,_repeat,_mark);
                NodeFlowEnumerator childFlow=_current as NodeFlowEnumerator;
                // Taking Max keeps the deeper value when a shared child is reached from a deeper
                // parent.
                if(childFlow!=null && _mark!=null)childFlow._depth=Math.Max(childFlow._depth,_depth+1);
                return true;
            } catch(Exception e) {
                if(_repeat!=null)_repeat.Failed=true;
                if(_mark!=null)_mark.Fail(e.GetType().Name + ": " + e.Message);
                if(AlroTecPlugin.Log!=null)AlroTecPlugin.Log.LogError("(Node flow) "+e);
                Dispose(); return false;
            } finally {RepeatFlow.Current=previous;MarkEventFlow.Current=previousMark;}
        }
        public void Reset(){throw new NotSupportedException();}
        public void Dispose(){
            // _inner is null after the first Dispose, so later calls return here.
            if(_inner==null)return;
            IEnumerator inner=_inner; _inner=null;
            if(_entered && _repeat!=null)_repeat.Pending--;
            if(_entered && _mark!=null)_mark.Pending--;
            // C# enumerator helpers do not cascade Dispose into a stored Current.
            // Nested scopes can be entered after construction, so owners are chained.
            NodeFlowEnumerator current=_current as NodeFlowEnumerator;
            _current=null;
            // The finally block ensures the inner enumerator is disposed even if disposing the
            // child throws.
            try{if(current!=null)current.Dispose();}
            finally{(inner as IDisposable)?.Dispose();}
        }
    }
}
