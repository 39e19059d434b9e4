/*
 * Immutable records pairing a property code or location string with X, Y and Z coordinates.
 */
namespace OrganizedCrime.Runtime
{
    public sealed record Chapter3OwnedPropertyPosition(
        string PropertyCode,
        float X,
        float Y,
        float Z);

    public sealed record Chapter3NativeCheckpointPosition(
        string Location,
        float X,
        float Y,
        float Z);
}
