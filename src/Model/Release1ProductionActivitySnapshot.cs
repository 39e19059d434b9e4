namespace OrganizedCrime.Model;

/// <summary>
/// One read of production across the player's properties: who is working and which monitored
/// stations are running. Chapter 3 uses it to pick and watch shutdown and checkpoint targets.
/// </summary>
public sealed record Release1ProductionActivitySnapshot(
    IReadOnlyList<Release1ProductionPropertySnapshot> Properties)
{
    /// <summary>
    /// Throws ArgumentException for an incomplete read. Repeated property codes are left to the
    /// callers, which treat them as unreadable in their own way.
    /// </summary>
    public void Validate()
    {
        if (Properties is null)
            throw new ArgumentException("Production snapshot had no property list.");
        foreach (var property in Properties)
        {
            if (property is null
                || string.IsNullOrWhiteSpace(property.PropertyCode)
                || property.PropertyName is null
                || property.Employees is null
                || property.Stations is null
                || property.Employees.Any(e => e is null)
                || property.Stations.Any(s => s is null || string.IsNullOrWhiteSpace(s.StationGuid)))
                throw new ArgumentException("Production snapshot had an incomplete property.");
        }
    }
}

public sealed record Release1ProductionPropertySnapshot(
    string PropertyCode,
    string PropertyName,
    IReadOnlyList<Release1ProductionEmployeeSnapshot> Employees,
    IReadOnlyList<Release1ProductionStationSnapshot> Stations);

public sealed record Release1ProductionEmployeeSnapshot(string EmployeeId, bool IsAnyWorkInProgress);

public sealed record Release1ProductionStationSnapshot(
    string StationGuid,
    Release1ProductionStationKind Kind,
    bool Running);
