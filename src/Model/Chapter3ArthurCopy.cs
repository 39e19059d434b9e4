/*
 * Holds the fixed dialogue for one caller's warning, cooperation and beating scenes, and builds
 * the warning lines that quote an owed amount with digit grouping.
 */
namespace OrganizedCrime.Model;

public static class Chapter3ArthurCopy
{
    public const string CallerLabel = "Arthur Selby";
    public const string WarningLine1 = "Evening. Nell tells me you're behind.";
    public const string WarningLine3 = "Two days. I won't be this polite next time.";
    public const string CooperationLine1 = "Nell says you keep telling her no.";
    public const string CooperationLine2 = "The family doesn't like no. Take the next one.";
    /// <summary>
    /// This single message condenses both cooperation lines and adds a closing sentence, rather
    /// than reusing CooperationLine1 and CooperationLine2.
    /// </summary>
    public const string PhoneCooperation = "Nell says you keep saying no. Take the next job. That's not a request.";
    public const string BeatingScheduledLine = "I said I wouldn't be polite.";
    public const string BeatingAttackLine = "Wrong fucking move.";

    /// <summary>
    /// This is the middle warning line, which WarningLines places between WarningLine1 and
    /// WarningLine3.
    /// </summary>
    public static string WarningLine2(int amountOwed)
    {
        return $"{FormatAmount(amountOwed)} to the family. That's what you owe.";
    }

    public static string PhoneWarning(int amountOwed)
    {
        return $"Couldn't find you tonight. You owe the family {FormatAmount(amountOwed)}. Two days, then I find you.";
    }

    /// <summary>
    /// Returns a new array on each call, with the three lines in spoken order and the amount line
    /// second.
    /// </summary>
    public static IReadOnlyList<string> WarningLines(int amountOwed) =>
        new[] { WarningLine1, WarningLine2(amountOwed), WarningLine3 };

    public static IReadOnlyList<string> CooperationLines() =>
        new[] { CooperationLine1, CooperationLine2 };

    // A dollar sign directly before the grouped digits, e.g. "$4,000".
    private static string FormatAmount(int amountOwed) => $"${amountOwed:N0}";
}
