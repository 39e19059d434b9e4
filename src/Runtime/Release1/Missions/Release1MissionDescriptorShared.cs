/*
 * Bundles the per-mission configuration as two generic records of plain values and delegates, so
 * shared code can read, append, validate and compare a mission's assignments and progress entries
 * on a Release1StoryState without knowing their concrete types.
 */
using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Release1.Missions;

/// <summary>
/// The delegates that take and return Release1StoryState give back the updated state.
/// MapModeToTransition returns a nullable kind, so a mode may map to no transition.
/// </summary>
internal sealed record Release1MissionDescriptor<TAssignment, TMode>(
    string MissionKey,
    string DisplayName,
    string TermsVersion,
    string ActivateReceiptPrefix,
    string ReofferReceiptPrefix,
    Func<Release1StoryState, IReadOnlyList<TAssignment>> GetAssignments,
    Func<Release1StoryState, TAssignment, Release1StoryState> WithAssignmentAppended,
    Action<TAssignment> ValidateAssignment,
    Func<TAssignment, string> GetMissionKey,
    Func<TAssignment, int> GetAttempt,
    Func<TAssignment, TMode> GetMode,
    Func<TAssignment, string> GetAuthorizationCorrelationId,
    Func<TMode, Release1TransitionKind?> MapModeToTransition,
    Func<TMode, bool> IsPrimaryMode,
    Func<TAssignment, TAssignment, bool> AssignmentsEqual,
    Func<int, string> MissingAssignmentMessage);

/// <summary>
/// WithProgressList replaces the whole progress list on the state. CheckRegression compares two
/// progress entries and yields an optional string.
/// </summary>
internal sealed record Release1MissionProgressDescriptor<TProgress>(
    string DisplayName,
    Func<Release1StoryState, IReadOnlyList<TProgress>> GetProgress,
    Func<Release1StoryState, IReadOnlyList<TProgress>, Release1StoryState> WithProgressList,
    Func<Release1StoryState, TProgress, bool> HasAssignmentForAttempt,
    Action<TProgress> ValidateProgress,
    Func<TProgress, int> GetAttempt,
    Func<TProgress, TProgress, string?> CheckRegression,
    Func<TProgress, TProgress, bool> ProgressEqual);
