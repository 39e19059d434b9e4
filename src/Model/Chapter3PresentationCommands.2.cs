namespace OrganizedCrime.Model;

/// <summary>
/// Carries no data; record equality makes every instance equal.
/// </summary>
public sealed record Chapter3BuyWarehouseCapacityCommand : Chapter3PresentationCommand;

public sealed record Chapter3PayMakeGoodCommand(int MakeGoodId) : Chapter3PresentationCommand;

public sealed record Chapter3PayCutCommand(int WeekIndex) : Chapter3PresentationCommand;
