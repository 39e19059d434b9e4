using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>Whether a mission offer could be quoted: Quoted carries a quote; the others say why not.</summary>
public enum Release1SmallCourtesyReviewStatus { Quoted, NotOffered, Unavailable }

public enum Release1SmallCourtesyDecisionStatus { Accepted, Deferred, Rejected }

public enum Release1WrongAddressReviewStatus { Quoted, NotOffered, Unavailable }

public enum Release1WrongAddressDecisionStatus { Accepted, Deferred, Rejected }

public enum Release1RoomWithNoNameReviewStatus { Quoted, NotOffered, Unavailable }

public enum Release1RoomWithNoNameDecisionStatus { Accepted, Deferred, Rejected }

public enum Release1KeepTheLightsOffReviewStatus { Quoted, NotOffered, Unavailable }

public enum Release1KeepTheLightsOffDecisionStatus { Accepted, Deferred, Rejected }

/// <summary>The terms a Small Courtesy offer is quoted with, as Keep the Lights Off's quote.</summary>
public sealed record Release1SmallCourtesyQuote(Release1SmallCourtesyAssignment Assignment, double? DeadlineDurationHours);

/// <summary>The terms a Wrong Address offer is quoted with.</summary>
public sealed record Release1WrongAddressQuote(Release1WrongAddressAssignment Assignment, double? DeadlineDurationHours);

/// <summary>The terms a Room With No Name offer is quoted with; its hold and deadline are in the assignment.</summary>
public sealed record Release1RoomWithNoNameQuote(Release1RoomWithNoNameAssignment Assignment, double? DeadlineDurationHours);

/// <summary>Where The Envelope's fallback card stands: the offer, its review, the open envelope, or done.</summary>
public enum Release1TheEnvelopeCardStage { Offer, Review, Active, Done }
