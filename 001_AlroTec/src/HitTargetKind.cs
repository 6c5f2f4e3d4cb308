/*
 * Lists the target kinds a hit can affect: units, objects, or both.
 */
namespace AlroTec
{
    public enum HitTargetKind
    {
        UnitsOnly = 0,
        ObjectsOnly = 1,
        Both = 2
    }
}
