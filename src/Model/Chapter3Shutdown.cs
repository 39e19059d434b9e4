/*
 * Tracks one production-active property picked for a daily shutdown job, and checks that its
 * quiet, breach, credit and payment progress fields agree. Select filters a validated activity
 * snapshot down to properties with work in progress or a running station, then hashes the player
 * and offer ids to pick one repeatably. Validate rejects bad reward terms and any field
 * combination that skips a step.
 */
namespace OrganizedCrime.Model;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>One offered property's observation state for the recorded daily shutdown.</summary>
internal sealed record Chapter3Shutdown(
    string PropertyCode,
    string PropertyName,
    double? QuietSince = null,
    double? BreachSince = null,
    int BreachObservations = 0,
    bool QuietComplete = false,
    double? CreditBefore = null,
    bool CreditAmbiguous = false,
    bool Paid = false)
{
    internal const double HoldMinutes = 12.0 * 60.0;
    internal const double GraceMinutes = 60.0;

    /// <summary>A completed-quiet money check still awaits its finite-credit verdict.</summary>
    internal bool Reconciling => QuietComplete;

    internal void Validate(int reward, bool offered)
    {
        // The reward must lie between the tuning bounds and be a whole multiple of the step.
        if (string.IsNullOrWhiteSpace(PropertyCode) || string.IsNullOrWhiteSpace(PropertyName) ||
            reward < Chapter3JobTuning.MinReward || reward > Chapter3JobTuning.MaxReward || reward % Chapter3JobTuning.RewardStep != 0)
        {
            throw new ArgumentException("Shutdown terms were invalid.");
        }

        // Null progress values are skipped; any value that is set must be finite and non-negative.
        foreach (var value in new[] { QuietSince, BreachSince, CreditBefore })
        {
            if (value is { } x && (!double.IsFinite(x) || x < 0.0))
            {
                throw new ArgumentException("Shutdown progress was invalid.");
            }
        }

        // A breach needs an earlier quiet start and at least one observation, completion excludes
        // an open breach, credit needs completion, and payment needs an unambiguous credit; an
        // offered shutdown must carry no progress at all.
        if ((BreachSince is { } b && (QuietSince is null || b < QuietSince || BreachObservations == 0)) ||
            (BreachSince is null && BreachObservations != 0) ||
            BreachObservations < 0 || (QuietComplete && QuietSince is null) || (QuietComplete && BreachSince is not null) ||
            (CreditBefore is not null && !QuietComplete) || (CreditAmbiguous && CreditBefore is null) ||
            (Paid && (CreditBefore is null || CreditAmbiguous)) ||
            (offered && !(QuietSince is null && BreachSince is null && !QuietComplete && CreditBefore is null && !Paid)))
        {
            throw new ArgumentException("Shutdown progress was inconsistent.");
        }
    }

    /// <summary>A production-active property, picked repeatably from the player and offer among properties in code order.</summary>
    internal static Chapter3Shutdown? Select(
        Release1ProductionActivitySnapshot? snapshot, string? playerId, int offerId)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(playerId) || offerId <= 0)
        {
            return null;
        }

        // An invalid snapshot yields no selection instead of an exception.
        try
        {
            snapshot.Validate();
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Ordinal sorting by code keeps the index stable whatever order the snapshot lists
        // properties in.
        var properties = snapshot.Properties
            .Where(p => p.Employees.Any(e => e.IsAnyWorkInProgress) ||
                        p.Stations.Any(s => s.Running))
            .OrderBy(p => p.PropertyCode, StringComparer.Ordinal)
            .ToArray();
        if (properties.Length == 0)
        {
            return null;
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"chapter3-shutdown|{playerId}|{offerId}"));
        // The first four digest bytes, read little-endian, are reduced modulo the count; for
        // example 10 over 3 properties picks index 1.
        var index = BinaryPrimitives.ReadUInt32LittleEndian(digest) % (uint)properties.Length;
        var p = properties[index];
        // The new record has only defaults, so it passes Validate with offered set.
        return new Chapter3Shutdown(p.PropertyCode, p.PropertyName);
    }
}

/// <summary>State, start flag, chapter day and required effects from one observed day reset.</summary>
public sealed record Chapter3DayTickResult(
    Chapter3State State,
    bool Started,
    int? ChapterDay,
    IReadOnlyList<Chapter3JobEffect> Effects);
