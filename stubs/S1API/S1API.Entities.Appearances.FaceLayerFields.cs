// Stand-in for S1API's face layer kinds (S1API.Entities.Appearances.FaceLayerFields).
using S1API.Entities.Appearances.Base;

namespace S1API.Entities.Appearances.FaceLayerFields;

/// <summary>The face layer (expression) of an avatar.</summary>
public sealed class Face : BaseFaceAppearance
{
}
