// Stand-in for the two members that only the mod loader's own fork of Harmony has. The served
// Lib.Harmony does the work: these hand on to it.
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>
        /// Applies the patches of one class, through that class's own processor.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>
        /// Removes every patch this instance made.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
