namespace OrganizedCrime.Runtime;

/// <summary>
/// A spot where a checkpoint officer can stand, read from the world in metres. Kept as plain
/// floats so the checkpoint service can reason about it without Unity types.
/// </summary>
public sealed record Chapter3StandPoint(float X, float Y, float Z);

/// <summary>
/// Where the player's camera is and which way it looks (compass yaw in degrees), so a checkpoint
/// spot captured by the owner faces the way the owner was looking.
/// </summary>
public sealed record Chapter3CameraPose(float X, float Y, float Z, float YawDegrees);
