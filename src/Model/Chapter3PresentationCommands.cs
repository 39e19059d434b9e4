namespace OrganizedCrime.Model;

/// <summary>
/// Marker commands carry no data; with no fields, any two of one type compare equal.
/// </summary>
public abstract record Chapter3PresentationCommand;
public sealed record Chapter3AcceptCommand() : Chapter3PresentationCommand;
public sealed record Chapter3DeclineCommand() : Chapter3PresentationCommand;
public sealed record Chapter3BuyTimeCommand() : Chapter3PresentationCommand;
public sealed record Chapter3BuyWarehouseCommand() : Chapter3PresentationCommand;
