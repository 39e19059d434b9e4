/*
 * Reads how many stale attachments an officer clone has, returning a status and the count as an
 * out value.
 */
using OrganizedCrime.Runtime.Release1.World;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal interface IOcOfficerAttachmentDiagnostics {
    OcOfficerWorldStatus TryReadStaleAttachmentCount(OcOfficerCloneRef clone, out int count);
}
