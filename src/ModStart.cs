/*
 * Runs once at load: logs a message, sets up the touch hook, then applies every Harmony patch in
 * this assembly.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Modding;
using AncientWaifus.Core;

[ModInitializer("ModInit")]
public static class ModStart
{
    public static void ModInit()
    {
        GD.Print("[AncientWaifus Mod] Mod Initialized");
        
        GlobalTouchHook.Initialize();

        Harmony harmony = new("com.ancientwaifus.mod");
        harmony.PatchAll();
    }
}
