/*
 * Stand-in for the BepInEx plug-in loader (its fork of Harmony), written for this project. The
 * loader ships a Harmony build with PatchAll(Type); Lib.Harmony 2.4.3 lacks that overload, so this
 * extension supplies it.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>Applies the patches declared in one class, as the loader's Harmony fork does.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
