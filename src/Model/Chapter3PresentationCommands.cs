/*
 * Declares the chapter 3 presentation commands as sealed records under one abstract base, so a
 * consumer can switch on the type. Only the make-good and cut payments carry an identifier, and
 * record equality makes two parameterless commands of the same type compare equal.
 */
namespace OrganizedCrime.Model;

public abstract record Chapter3PresentationCommand;
public sealed record Chapter3AcceptCommand() : Chapter3PresentationCommand;
public sealed record Chapter3DeclineCommand() : Chapter3PresentationCommand;
public sealed record Chapter3BuyTimeCommand() : Chapter3PresentationCommand;
public sealed record Chapter3BuyWarehouseCommand() : Chapter3PresentationCommand;

public sealed record Chapter3BuyWarehouseCapacityCommand : Chapter3PresentationCommand;

public sealed record Chapter3PayMakeGoodCommand(int MakeGoodId) : Chapter3PresentationCommand;

public sealed record Chapter3PayCutCommand(int WeekIndex) : Chapter3PresentationCommand;
