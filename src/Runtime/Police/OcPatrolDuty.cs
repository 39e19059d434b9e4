/*
 * Two patrol duties: Foot, which is the default value, and Vehicle.
 */
using System.Security.Cryptography;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal enum OcPatrolDuty { Foot, Vehicle }
