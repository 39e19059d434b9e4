/*
 * Defines Arthur as a physical NPC whose prefab gets a fixed identity and appearance.
 */
using S1API.Entities;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Arthur's own body.
    /// </summary>
    public sealed class Chapter3ArthurNpc : NPC
    {
        public override bool IsPhysical => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder builder)
        {
            if (builder is null)
            {
                return;
            }

            // Must equal the id the response filter matches, or hit suppression skips him.
            builder.WithIdentity("oc_chapter3_arthur", "Arthur", "Selby");
            Chapter3ArthurAppearance.ApplyTo(builder);
        }
    }
}
