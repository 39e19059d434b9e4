using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using S1API.Entities;
using S1API.Messaging;

namespace OrganizedCrime.Runtime;

/// <summary>The family's contact on the player's phone for Release 1 and Chapter 3.</summary>
public sealed class Release1FamilyContactNpc : NPC
{
    public const string NpcId = "oc_release1_family_contact";

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        builder?.WithIdentity(NpcId, "Unknown", "Number");
    }
}

/// <summary>Chief Campbell as a phone contact: his demands and protection offers come from him.</summary>
public sealed class Release1ChiefCampbellNpc : NPC
{
    public const string NpcId = "oc_release1_chief_campbell";

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        builder?.WithIdentity(NpcId, "Chief", "Campbell");
    }
}

/// <summary>
/// The phone contact and quest log through S1API. The contact is the mod NPC with the given id,
/// found among S1API's NPCs or created once; a decision is sent as the contact's message with one
/// reply per option, and a reply only counts while its decision is still the current one. Quests
/// are kept by id and projected entry by entry.
/// </summary>
public sealed class S1ApiRelease1NativePresentation : IRelease1NativePresentation
{
    private readonly Release1QuestPersistencePolicy _policy;
    private readonly string _npcId;
    private readonly Func<NPC> _create;
    private readonly Func<NPC, bool> _isOurs;
    private readonly Action<string> _warn;
    private readonly Dictionary<string, object> _quests = new(StringComparer.Ordinal);
    private NPC? _contact;
    private Release1LabeledDecision? _decision;

    public S1ApiRelease1NativePresentation(Release1QuestPersistencePolicy policy, Action<string> warn)
        : this(policy, Release1FamilyContactNpc.NpcId, () => new Release1FamilyContactNpc(), npc => npc is Release1FamilyContactNpc, warn)
    {
    }

    public S1ApiRelease1NativePresentation(
        Release1QuestPersistencePolicy policy,
        string npcId,
        Func<NPC> create,
        Func<NPC, bool> isOurs,
        Action<string> warn)
    {
        _policy = policy;
        _npcId = npcId ?? throw new ArgumentNullException(nameof(npcId));
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _isOurs = isOurs ?? throw new ArgumentNullException(nameof(isOurs));
        _warn = warn ?? (_ => { });
    }

    /// <summary>The scene's NPCs and quests go with it, so they are looked up afresh after a load.</summary>
    public void OnPreLoad()
    {
        _contact = null;
        _decision = null;
        _quests.Clear();
    }

    /// <summary>
    /// With session-only quests, the quests are dropped before the game writes its save, so none of
    /// them is stored there; the next reconcile applies them again.
    /// </summary>
    public void OnSaveStart()
    {
        if (_policy == Release1QuestPersistencePolicy.SessionOnly)
        {
            _quests.Clear();
        }
    }

    public Release1NativePresentationStatus TryEnsureContact()
    {
        try
        {
            if (_contact is not null && NPC.All.Contains(_contact)) return Release1NativePresentationStatus.Succeeded;
            _contact = NPC.All.FirstOrDefault(npc => npc != null && _isOurs(npc) && npc.ID == _npcId) ?? _create();
            return _contact is null ? Release1NativePresentationStatus.NotReady : Release1NativePresentationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"Release 1 contact {_npcId} could not be made: {exception.GetType().Name}.");
            _contact = null;
            return Release1NativePresentationStatus.Faulted;
        }
    }

    public Release1NativePresentationStatus TrySendMessage(string text)
    {
        if (_contact is null) return Release1NativePresentationStatus.NotReady;
        try
        {
            _contact.SendTextMessage(Release1PlayerCopy.Normalize(text));
            // A plain message takes the replies off the thread, so the decision is no longer offered.
            _decision = null;
            return Release1NativePresentationStatus.Succeeded;
        }
        catch
        {
            return Release1NativePresentationStatus.Faulted;
        }
    }

    public Release1NativePresentationStatus TryClearDecision()
    {
        _decision = null;
        return Release1NativePresentationStatus.Succeeded;
    }

    public Release1NativePresentationStatus TrySetLabeledDecision(Release1LabeledDecision decision)
    {
        if (decision is null || decision.Options.Count == 0) return Release1NativePresentationStatus.Faulted;
        if (_contact is null) return Release1NativePresentationStatus.NotReady;
        try
        {
            var responses = decision.Options.Select(option => new Response
            {
                Label = option.Label,
                Text = Release1PlayerCopy.Normalize(option.Label),
                OnTriggered = () =>
                {
                    // A reply to a decision that was cleared or replaced is ignored.
                    if (!ReferenceEquals(_decision, decision)) return;
                    _decision = null;
                    option.OnChosen();
                }
            }).ToArray();
            _contact.SendTextMessage(Release1PlayerCopy.Normalize(decision.Prompt), responses);
            _decision = decision;
            return Release1NativePresentationStatus.Succeeded;
        }
        catch
        {
            return Release1NativePresentationStatus.Faulted;
        }
    }

    public Release1NativePresentationStatus TryReadDecision(out Release1ObservedDecision? decision)
    {
        decision = _decision is null ? null : new Release1ObservedDecision(_decision.Id, _decision.Options.Select(option => option.Label).ToArray());
        return Release1NativePresentationStatus.Succeeded;
    }

    public Release1NativePresentationStatus TryReadQuest(string questId, out Release1ObservedQuest? quest)
    {
        quest = _quests.TryGetValue(questId, out var shown)
            ? new Release1ObservedQuest(questId, shown switch
            {
                Release1TheEnvelopeQuest envelope => envelope.ReadEntryStates(),
                Chapter3JobQuest job => job.ReadEntryStates(),
                _ => Array.Empty<Release1DesiredEntryState>()
            })
            : null;
        return Release1NativePresentationStatus.Succeeded;
    }

    public Release1NativePresentationStatus TryEndQuest(string questId)
    {
        if (!_quests.Remove(questId, out var shown)) return Release1NativePresentationStatus.Missing;
        ((S1API.Quests.Quest)shown).End();
        return Release1NativePresentationStatus.Succeeded;
    }

    public Release1NativePresentationStatus TryApplyQuest(Release1DesiredQuest quest)
    {
        try
        {
            // The game's quest cannot withdraw entries, so one whose rows shrink is ended and begun afresh.
            if (_quests.TryGetValue(quest.Key, out var old) && old is Chapter3JobQuest job && job.EntryCount > quest.Entries.Count)
                TryEndQuest(quest.Key);
            if (!_quests.TryGetValue(quest.Key, out var shown))
            {
                shown = quest.Key switch
                {
                    Release1TheEnvelopeMissionService.QuestId => new Release1TheEnvelopeQuest(),
                    "chapter3.job" => new Chapter3JobQuest(),
                    _ when Release1MissionCatalog.IndexOf(quest.Key) >= 0 => new Chapter3JobQuest(quest.Title, "Work for the family."),
                    _ => null!
                };
                if (shown is null) return Release1NativePresentationStatus.Missing;
                _quests[quest.Key] = shown;
            }

            if (shown is Release1TheEnvelopeQuest envelope) envelope.Project(quest);
            else ((Chapter3JobQuest)shown).Project(quest);
            return Release1NativePresentationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            _warn($"Quest {quest?.Key} could not be applied: {exception.GetType().Name}.");
            return Release1NativePresentationStatus.Faulted;
        }
    }
}
