/*
 * Gives Arthur's NPC prefab one fixed avatar look by registering an appearance-defaults callback
 * with literal values for body proportions, eyes, hair, face and body layers, and accessory
 * layers. ExpectedPaths repeats every asset path the callback uses. Four of those paths come from
 * shared constants, and the rest are literals written in both places.
 */
using System.Collections.Generic;
using S1API.Entities;
using S1API.Entities.Appearances.AccessoryFields;
using S1API.Entities.Appearances.FaceLayerFields;
using UnityEngine;

namespace OrganizedCrime.Runtime;

// Chapter 3's Arthur, applied to his prefab as avatar defaults.
public static class Chapter3ArthurAppearance
{
    /// <summary>
    /// ApplyTo and ExpectedPaths both use these constants, so changing one here changes both.
    /// </summary>
    public const string OldPersonWrinklesPath = "avatar/layers/face/oldpersonwrinkles";
    public const string ButtonUpPath = "avatar/layers/top/buttonup";
    public const string JeansPath = "avatar/layers/bottom/jeans";
    public const string ChevronPath = "Avatar/Accessories/FacialHair/Chevron/Chevron";

    public static void ApplyTo(NPCPrefabBuilder builder)
    {
        // A null builder is ignored rather than reported.
        if (builder is null)
            return;

        // Every value below is handed to the builder through this callback instead of being set
        // directly.
        builder.WithAppearanceDefaults(appearance =>
        {
            appearance.Gender = 0f;
            appearance.Height = 0.9822339f;
            appearance.Weight = 0.700238f;
            appearance.SkinColor = new Color32(180, 144, 113, 255);

            appearance.LeftEyeLidColor = new Color32(0, 0, 0, 0);
            appearance.RightEyeLidColor = new Color32(0, 0, 0, 0);
            appearance.EyeBallTint = new Color32(255, 255, 255, 255);
            appearance.EyeballMaterialIdentifier = "";
            appearance.PupilDilation = 0.65f;
            appearance.EyebrowScale = 1.064336f;
            appearance.EyebrowThickness = 1.246624f;
            appearance.EyebrowRestingHeight = -0.521843f;
            appearance.EyebrowRestingAngle = 1f;
            // Each eye takes a pair of values, and the left and right eyes use the same pair.
            appearance.LeftEye = (0.5197827f, 0.5f);
            appearance.RightEye = (0.5197827f, 0.5f);

            // This path is a literal that also appears in ExpectedPaths, so an edit here must be
            // repeated there.
            appearance.HairPath = "Avatar/Hair/bowlcut/BowlCut";
            appearance.HairColor = new Color32(63, 49, 36, 255);

            // Only this face layer names its layer type explicitly; the next call uses the
            // overload without a type argument.
            appearance.WithFaceLayer<Face>("Avatar/Layers/Face/Face_Agitated", new Color32(0, 0, 0, 255));
            appearance.WithFaceLayer(OldPersonWrinklesPath, new Color32(0, 0, 0, 133));
            appearance.WithBodyLayer(ButtonUpPath, new Color32(237, 237, 237, 255));
            appearance.WithBodyLayer(JeansPath, new Color32(31, 42, 68, 255));

            // Each accessory names its slot type as the generic argument. The literal paths below
            // must stay identical to their copies in ExpectedPaths.
            appearance.WithAccessoryLayer<FacialHairAccessory>(
                ChevronPath,
                new Color32(59, 42, 32, 255));
            appearance.WithAccessoryLayer<Head>(
                "Avatar/Accessories/Head/FlatCap/FlatCap",
                new Color32(58, 58, 58, 255));
            appearance.WithAccessoryLayer<Chest>(
                "Avatar/Accessories/Chest/Blazer/Blazer",
                new Color32(31, 42, 68, 255));
            appearance.WithAccessoryLayer<Feet>(
                "Avatar/Accessories/Feet/DressShoes/DressShoes",
                new Color32(26, 26, 26, 255));
            appearance.WithAccessoryLayer<Waist>(
                "Avatar/Accessories/Waist/Belt/Belt",
                new Color32(26, 26, 26, 255));
            appearance.WithAccessoryLayer<Neck>(
                "Avatar/Accessories/Neck/GoldChain/GoldChain",
                new Color32(212, 175, 55, 255));
        });
    }

    // Every asset path ApplyTo uses.
    public static readonly IReadOnlyList<string> ExpectedPaths = new string[]
    {
        "Avatar/Hair/bowlcut/BowlCut",
        "Avatar/Layers/Face/Face_Agitated",
        OldPersonWrinklesPath,
        ButtonUpPath,
        JeansPath,
        ChevronPath,
        "Avatar/Accessories/Head/FlatCap/FlatCap",
        "Avatar/Accessories/Chest/Blazer/Blazer",
        "Avatar/Accessories/Feet/DressShoes/DressShoes",
        "Avatar/Accessories/Waist/Belt/Belt",
        "Avatar/Accessories/Neck/GoldChain/GoldChain",
    };
}
