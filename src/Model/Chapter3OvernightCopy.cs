/*
 * Fixed overnight message lines kept as const strings, which are compiled into the code that reads
 * them.
 */
namespace OrganizedCrime.Model;

public static class Chapter3OvernightCopy
{
    public const string WarehouseEligible =
        "Nell has something bigger in mind for you.";
    public const string ArthurWarningDue =
        "Arthur has been asking where you are.";
    public const string ArthurBeatingDue =
        "Arthur has stopped asking nicely.";
    public const string FamilyWondering =
        "Nell is wondering if you're still with the family.";
    public const string JobWaiting =
        "The family's job is still waiting on you.";
}
