using System;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Where Arthur waits in the Chapter 3 HQ pocket, and the one direction he is turned when he
    /// does. The spot is in root-local space.
    /// </summary>
    public static class Chapter3ArthurHqSpot
    {
        /// <summary>
        /// The waiting spot, root-local.
        /// </summary>
        public static readonly (float X, float Y, float Z) Local = (-2.9f, 0f, 3.7f);

        /// <summary>
        /// The yaw Arthur is turned to on the spot.
        /// </summary>
        public const float YawDegrees = 180f;

        /// <summary>
        /// How close the player has to be before Arthur turns to face him.
        /// </summary>
        public const float FaceRangeMetres = 6f;

        /// <summary>
        /// How often Arthur is put back on the spot.
        /// </summary>
        public const float MaintainIntervalSeconds = 0.25f;

        /// <summary>
        /// Y comes from the floor top, not the spot's own Y, so the spot sits on the floor whatever
        /// Local.Y is.
        /// </summary>
        public static (float X, float Y, float Z) ToWorld((float X, float Y, float Z) pocketRoot, float floorTopY) =>
            (pocketRoot.X + Local.X, pocketRoot.Y + floorTopY, pocketRoot.Z + Local.Z);

        /// <summary>
        /// Plain subtraction with no floor offset, so its Y is relative to the root, not the floor
        /// top.
        /// </summary>
        public static (float X, float Y, float Z) ToLocal((float X, float Y, float Z) world, (float X, float Y, float Z) pocketRoot) =>
            (world.X - pocketRoot.X, world.Y - pocketRoot.Y, world.Z - pocketRoot.Z);

        /// <summary>
        /// The room's bounds in root-local space, horizontally and vertically.
        /// </summary>
        public static bool IsInsideFrame((float X, float Y, float Z) local) =>
            Math.Abs(local.X) <= 7f
            && Math.Abs(local.Z) <= 5f
            && local.Y >= -2f
            && local.Y <= 4.5f;
    }
}
