using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Chapter3;

// Optional capabilities of an oc_ch3 target. The QA command type-tests the target for each one,
// so a target without the feature answers "not supported" instead of failing.

internal interface IChapter3SweepQaTarget
{
    Chapter3QaResult SweepCommand(string command);

    IReadOnlyList<string> SweepStatus();
}

internal interface IChapter3StorageQaTarget
{
    Chapter3QaResult StorageCommand(string command);

    IReadOnlyList<string> StorageStatus();
}

internal interface IChapter3CashQaTarget
{
    Chapter3QaResult CashCommand(string command);

    IReadOnlyList<string> CashStatus();
}

internal interface IChapter3ShutdownQaTarget
{
    Chapter3QaResult ShutdownCommand(string command);

    IReadOnlyList<string> ShutdownStatus();
}

internal interface IChapter3RaidQaTarget
{
    IReadOnlyList<string> RaidPreview(string code);
}

internal interface IChapter3RaidSeizureQaTarget
{
    Chapter3QaResult RaidNow(string code, bool forceAway);

    Chapter3QaResult RaidSkipCap();

    IReadOnlyList<string> RaidStatus();
}
