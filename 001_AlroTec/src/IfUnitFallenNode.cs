using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;

namespace AlroTec
{
    /// <summary>
    /// Continues only if some or all of its target units are knocked down — and stops here otherwise.
    /// </summary>
    /// <remarks>
    /// When the target list comes back empty, the empty-mode field decides whether to continue
    /// anyway or stop.
    /// </remarks>
    public class IfUnitFallenNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>Which side a subclass proceeds on. Flipping this one getter is the only difference.</summary>
        protected virtual bool WantFallen { get { return true; } }

        public override IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            string groundCheck  = X.Get(fields, 0, "Down and grounded (recommended)");
            string targetMode   = X.Get(fields, 1, "Self (the unit with this ability)");
            string emptyMode    = X.Get(fields, 2, "Stop here (do nothing)");

            Unit[] targets = targetMode == "Self (the unit with this ability)" ? X.Self(unit) : X.TargetUnits(connections, unit);
            // With no targets the any/all test is skipped, and the empty mode alone decides.
            if (targets.Length == 0)
            {
                if (emptyMode.StartsWith("Continue anyway")) yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
                yield break;
            }

            bool any = false;
            // all starts true and any false, and both hold real results once a target is checked.
            bool all = true;
            for (int i = 0; i < targets.Length; i++)
            {
                if (X.IsDown(targets[i], groundCheck == "Down and grounded (recommended)")) any = true;
                else all = false;
            }
            string requireMode  = X.Get(fields, 3, "Any of them");
            // Labels starting with "All" need every target down. Any other label needs one.
            bool passes = requireMode.StartsWith("All") ? all : any;

            // A subclass returning false continues when the test fails. Otherwise there is no
            // pulse and the chain stops here.
            if (passes == WantFallen) yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
