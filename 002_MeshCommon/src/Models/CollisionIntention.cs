/*
 * Values are distinct single bits, so they combine by bitwise OR into one mask.
 */
namespace MeshCommon.Models
{
    public enum CollisionIntention
    {
        NONE = 0,
        PHYSICAL = 1,
        MATERIAL = 2,
        SKILL = 4,
        WALK = 8,
        DOOR = 16,
        EVENT = 32,
        MOVEABLE = 64
    }
}
