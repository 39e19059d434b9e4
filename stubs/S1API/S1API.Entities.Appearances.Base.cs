// Stand-in for S1API's appearance base classes (S1API.Entities.Appearances.Base): the kinds of
// avatar layer a typed appearance call names.
namespace S1API.Entities.Appearances.Base;

/// <summary>A face layer kind (the type argument of WithFaceLayer).</summary>
public abstract class BaseFaceAppearance
{
}

/// <summary>An accessory slot kind (the type argument of WithAccessoryLayer).</summary>
public abstract class BaseAccessoryAppearance
{
}
