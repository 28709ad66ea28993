/*
 * Adds to the real Lib.Harmony package the two calls that the plug-in makes in the form of the
 * loader's Harmony build: PatchAll for one class and UnpatchSelf.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches that one annotated class declares.</summary>
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
        /// <summary>Removes every patch applied under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
