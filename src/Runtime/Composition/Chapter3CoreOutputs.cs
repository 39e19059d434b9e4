/*
 * Groups the chapter-3 day clock, Arthur world, runtime service, officer roster and a disposable
 * overnight line into one record.
 */
using System;

namespace OrganizedCrime.Runtime.Composition;

internal sealed record Chapter3CoreOutputs(
    IChapter3DayClock DayClock,
    IChapter3ArthurWorld Arthur,
    Chapter3RuntimeService Service,
    OcOfficerRosterService Roster,
    IDisposable OvernightLine);
