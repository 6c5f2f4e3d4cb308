// Stand-in of the game's shield block move: enemy projectiles that come within reach of the unit
// are stopped, as far as ProjectileBlock lets it.
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

public class BlockMove : Move
{
    public float reach = 3f;
    public int blocked;

    private void FixedUpdate()
    {
        Unit unit = GetComponentInParent<Unit>();
        if (unit == null || unit.dead) return;
        foreach (ProjectileHit projectile in FindObjectsOfType<ProjectileHit>())
        {
            TeamHolder team = projectile.GetComponent<TeamHolder>();
            if (projectile.done || team == null || team.team == unit.Team || (projectile.transform.position - unit.transform.position).sqrMagnitude > reach * reach) continue;
            ProjectileBlock(projectile.gameObject);
        }
    }

    /// <summary>Blocks the projectile (it is spent without hitting); true when it was blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ProjectileBlock(GameObject projectile)
    {
        ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
        if (hit == null) return false;
        hit.done = true;
        blocked++;
        Debug.Log("BlockMove: " + transform.root.name + " blocked " + projectile.name);
        Destroy(projectile);
        return true;
    }
}
