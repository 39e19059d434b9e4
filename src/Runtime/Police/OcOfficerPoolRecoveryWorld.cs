/*
 * Pool polling and warning reset, extended with pointer ownership checks and a replaceable,
 * nullable release callback.
 */
using System;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal interface IOcOfficerPoolRecoveryWorld : IOcOfficerPoolWorld {
    bool IsOwnedOfficer(long pointer);
    void SetPoolRelease(Action<long>? release);
}

internal interface IOcOfficerPoolWorld {
    void PollOfficerPools();
    void ResetOfficerPoolWarnings();
}
