/*
 * Declares the job effects, including the one emitted when an offer is created.
 */
namespace OrganizedCrime.Model;

public abstract record Chapter3JobEffect;

public sealed record Chapter3OfferCreatedEffect(
   Chapter3JobOffer Offer) : Chapter3JobEffect;
