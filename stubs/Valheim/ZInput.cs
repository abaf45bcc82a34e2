// Stand-in for the game's ZInput: keyboard and mouse only, no gamepad.
public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;

    public static bool IsGamepadActive() => false;
}
