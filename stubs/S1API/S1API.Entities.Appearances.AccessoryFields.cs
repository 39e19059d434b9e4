// Stand-in for S1API's accessory slot kinds (S1API.Entities.Appearances.AccessoryFields).
using S1API.Entities.Appearances.Base;

namespace S1API.Entities.Appearances.AccessoryFields;

/// <summary>
/// Empty slot kinds; WithAccessoryLayer records only the class name.
/// </summary>
public sealed class FacialHairAccessory : BaseAccessoryAppearance
{
}

public sealed class Head : BaseAccessoryAppearance
{
}

public sealed class Chest : BaseAccessoryAppearance
{
}

public sealed class Feet : BaseAccessoryAppearance
{
}

public sealed class Waist : BaseAccessoryAppearance
{
}

public sealed class Neck : BaseAccessoryAppearance
{
}
