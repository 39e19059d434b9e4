// Stand-in for S1API's money namespace (S1API.Money): the player's cash and bank balance, read
// from the game's money manager (Il2CppScheduleOne.Money.MoneyManager).
using System;
using GameMoney = Il2CppScheduleOne.Money.MoneyManager;

namespace S1API.Money;

/// <summary>The player's money.</summary>
public static class Money
{
    /// <summary>Cash on hand.</summary>
    public static float GetCashBalance() => Manager.cashBalance;

    /// <summary>The online (bank) balance.</summary>
    public static float GetOnlineBalance() => Manager.onlineBalance;

    private static GameMoney Manager =>
        GameMoney.Instance ?? throw new InvalidOperationException("The game's money manager is not loaded.");
}
