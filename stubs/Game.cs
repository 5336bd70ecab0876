// Stand-in for the game itself: its managers, player parts, the Bat and its number type, with
// just enough behaviour for the plugin to run. The example creates and drives them.
using Mirror;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameState
{
    Lobby,
    Playing
}

public enum ChangeType
{
    Reward
}

public enum OrganType
{
    Body,
    Mouth,
    LeftEye,
    RightEye
}

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;

    public GameState state;
    public BigNumber currentQuota = BigNumber.Zero;
}

public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance;

    public BigNumber balance = BigNumber.Zero;
    public int tickets;

    public bool TryChangeBalance(BigNumber amount, object source, ChangeType changeType)
    {
        balance = new BigNumber(balance.Value + amount.Value);
        return true;
    }

    public bool TryChangeTicketBalance(int amount)
    {
        tickets += amount;
        return true;
    }
}

public class PlayerOrganData
{
    public bool body = true;
    public bool mouth = true;
    public bool leftEye = true;
    public bool rightEye = true;
}

public class OrganManager : NetworkBehaviour
{
    public static OrganManager Instance;

    public PlayerOrganData GetOrganData(PlayerOrgans organs) => organs.data;

    /// <summary>
    /// Not inlined, so that a patch on it holds for every caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerToggleOrgan(PlayerOrgans organs, OrganType organ, bool present)
    {
        switch (organ)
        {
            case OrganType.Body: organs.data.body = present; break;
            case OrganType.Mouth: organs.data.mouth = present; break;
            case OrganType.LeftEye: organs.data.leftEye = present; break;
            case OrganType.RightEye: organs.data.rightEye = present; break;
        }
    }
}

public class PlayerOrgans : NetworkBehaviour
{
    internal readonly PlayerOrganData data = new PlayerOrganData();
}

public class PlayerController : NetworkBehaviour
{
}

public class PlayerInventory : NetworkBehaviour
{
    public NetworkBehaviour NetworkholdingItem;
}

public class Bat : NetworkBehaviour
{
    public PlayerController NetworkHolder;

    /// <summary>
    /// The game's own hit, which Unity calls when the bat touches a collider: it knocks the hit
    /// body back. Not inlined, so that a patch on it holds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider hit)
    {
        if (hit.attachedRigidbody != null)
        {
            hit.attachedRigidbody.AddForce(new Vector3(0f, 2f, 8f));
        }
    }
}

/// <summary>
/// The game's number type for money, here with a double inside.
/// </summary>
public class BigNumber
{
    public static readonly BigNumber Zero = new BigNumber(0);

    public BigNumber(double value)
    {
        Value = value;
    }

    public double Value { get; }

    public static BigNumber operator *(BigNumber a, double b) => new BigNumber(a.Value * b);

    public static BigNumber operator -(BigNumber a, BigNumber b) => new BigNumber(a.Value - b.Value);

    public static bool operator >(BigNumber a, BigNumber b) => a.Value > b.Value;

    public static bool operator <(BigNumber a, BigNumber b) => a.Value < b.Value;

    public static bool operator >=(BigNumber a, BigNumber b) => a.Value >= b.Value;

    public static bool operator <=(BigNumber a, BigNumber b) => a.Value <= b.Value;

    /// <summary>
    /// Keeps the first n digits, so 1234 with n = 2 gives 1200.
    /// </summary>
    public BigNumber RoundByFirstNDigits(int n)
    {
        if (Value == 0)
        {
            return this;
        }

        double unit = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(Value))) - n + 1);
        return new BigNumber(Math.Round(Value / unit) * unit);
    }

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
