namespace VeltaTec;

/// <summary>The shovel effects, in the order of ShovelState.FxNames (the stored Fx value).</summary>
internal enum Variant { None = 0, Gold = 1, Thunder = 2, Inferno = 3, Aurora = 4, Sakura = 5, Frost = 6, Prism = 7, Hearts = 8, Void = 9 }
