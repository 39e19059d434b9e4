/*
 * Checks a timed sweep's identity, optional warning and one-day active window against its planned
 * start.
 */
using OrganizedCrime.Core.Time;

namespace OrganizedCrime.Model;

public sealed record Chapter3Sweep(string Id,string TargetCode,double PlannedStartMinutes,bool Small,string? WarningReceipt=null,double? WarningMinutes=null,double? ActiveStartMinutes=null,double? ActiveEndMinutes=null){
 public void Validate(){
  if(string.IsNullOrWhiteSpace(Id)||string.IsNullOrWhiteSpace(TargetCode)||!ValidMinutes(PlannedStartMinutes))throw new System.ArgumentException("Invalid sweep identity, target or planned start.");
  // Receipt and warning time must appear together and only on small sweeps. The planned start must
  // fall at least one day after the warning.
  if((WarningReceipt is null)==WarningMinutes.HasValue||(WarningReceipt is not null&&(string.IsNullOrWhiteSpace(WarningReceipt)||!Small))||(WarningMinutes is not null&&(!ValidMinutes(WarningMinutes.Value)||PlannedStartMinutes<WarningMinutes+GameClock.MinutesPerDay)))throw new System.ArgumentException("Invalid sweep warning receipt or delay.");
  // The active end is exactly one day after the active start. For a small sweep with no warning
  // the comparison is false, so activation throws.
  if(ActiveStartMinutes.HasValue!=ActiveEndMinutes.HasValue||(ActiveStartMinutes is not null&&(!ValidMinutes(ActiveStartMinutes.Value)||ActiveEndMinutes!=ActiveStartMinutes+GameClock.MinutesPerDay||ActiveStartMinutes<PlannedStartMinutes||(Small&&!(ActiveStartMinutes>=WarningMinutes+GameClock.MinutesPerDay)))))throw new System.ArgumentException("Invalid sweep active interval.");
 }
 internal static bool ValidMinutes(double value)=>double.IsFinite(value)&&value>=0;
}
