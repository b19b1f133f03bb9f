/*
 * Holds one shovel's colour, four stat levels, a single effect index and a swing count, and turns
 * levels into damage, speed, weight and swing figures. Stats are addressed by index 0–3 through
 * Level and SetLevel. PriceFor prices a move between two states using the cost table from
 * Settings.
 */
namespace VeltaTec;

// 한 자루 삽의 단계.
internal sealed class ShovelState
{
    public int Color;                              // 0 = 없음, 1~15 = 등급
    public int Atk, Spd, Wt, Dur;                  // 0~2, Dur: 제련없음/Ⅰ/Ⅱ
    public int Fx;                                 // 특수 효과(단일 선택)
    public int Swings;                             // Dur에 따라 30/40/50

    public bool Upgraded => Atk > 0 || Spd > 0 || Wt > 0 || Dur > 0;
    /// <summary>
    /// Dur 0 gives 30, 1 gives 40, and 2 or more gives 50.
    /// </summary>
    public int MaxSwings => Dur >= 2 ? 50 : Dur == 1 ? 40 : 30;

    /// <summary>
    /// Every field is an int, so the copy shares nothing with the original.
    /// </summary>
    public ShovelState Clone() => (ShovelState)MemberwiseClone();

    /// <summary>
    /// Color is kept; only upgrades, the effect and the swing count are cleared.
    /// </summary>
    public void ResetUpgrades() { Atk = Spd = Wt = Dur = 0; Fx = 0; Swings = 0; }

    public float DamageBonus => Atk >= 2 ? 0.50f : Atk == 1 ? 0.25f : 0f;
    public float SpeedMult => Spd >= 2 ? 1.2f : Spd == 1 ? 1.1f : 1f;
    public float WeightKg => Wt >= 2 ? 2f : Wt == 1 ? 4f : 6.5f;

    public static string[] StatNames => Lang.En ? StatNamesEn : StatNamesKo;
    static readonly string[] StatNamesKo = { "공격력", "공격 속도", "무게", "내구도" };
    static readonly string[] StatNamesEn = { "Damage", "Atk Speed", "Weight", "Durability" };
    public static int[,] Cost => Settings.Cost;
    public static string[] FxNames => Lang.En ? FxNamesEn : FxNamesKo;
    static readonly string[] FxNamesKo = { "없음", "빛나는", "천둥", "불꽃", "오로라", "벚꽃", "서리", "프리즘", "하트", "공허" };
    static readonly string[] FxNamesEn = { "None", "Glowing", "Thunder", "Flame", "Aurora", "Sakura", "Frost", "Prism", "Hearts", "Void" };

    /// <summary>
    /// Any index other than 0–2 maps to Dur, and SetLevel follows the same rule.
    /// </summary>
    public int Level(int stat) => stat switch { 0 => Atk, 1 => Spd, 2 => Wt, _ => Dur };

    public void SetLevel(int stat, int v) { if (stat == 0) Atk = v; else if (stat == 1) Spd = v; else if (stat == 2) Wt = v; else Dur = v; }

    // 현재 상태 → 목표 상태로 올리는 데 드는 총액.
    public static int PriceFor(ShovelState from, ShovelState to)
    {
        int sum = 0;
        // Each step between the two levels adds one table entry, and steps stop at 2. For example,
        // Atk 0→2 adds Cost[0,0]+Cost[0,1]. A target at or below the current level adds nothing.
        for (int s = 0; s < 4; s++)
            for (int lv = from.Level(s); lv < to.Level(s) && lv < 2; lv++)
                sum += Cost[s, lv];
        return sum;
    }

    public static string LevelText(int stat, int lv) => stat switch
    {
        0 => Lang.T("데미지 ", "Damage ") + (lv == 1 ? "1.25" : lv == 0 ? "1" : "1.5"),
        1 => lv == 1 ? Lang.T("속도 1.1배", "Speed 1.1x") : lv == 0 ? Lang.T("속도 1.0배", "Speed 1.0x") : Lang.T("속도 1.2배", "Speed 1.2x"),
        2 => lv == 1 ? "4kg" : lv == 0 ? "6.5kg" : "2kg",
        _ => (lv == 1 ? "40" : lv == 0 ? "30" : "50") + Lang.T("회", " hits"),
    };
}
