/*
 * Groups one repeat's runner, caster, boundary node, construction, pending count and flags. Alive
 * turns false once the scope is closed, its runner stops, or its caster dies.
 */
using IDK;
using Landfall.TABS;

namespace AlroTec
{
	internal sealed class RepeatScope
	{
		internal NodeRunner Runner;
		internal Unit Caster;
		internal SavedNode Boundary;
		internal ObjectConstruction Construction;
		internal int Pending;
		internal bool Closed;
		internal bool Failed;

		internal bool Alive
		{
			get { return !Closed && Runner != null && Runner.isActiveAndEnabled && Caster != null && (Caster.data == null || !Caster.data.Dead); }
		}
	}
}
