// Stands in for HarmonyX's extension method Harmony.UnpatchSelf, which Lib.Harmony (the real HarmonyLib
// from NuGet, referenced by Stubs.csproj) lacks: a plain stand-in written from the caller in src/.
namespace HarmonyLib
{
    public static class HarmonyXExtras
    {
        /// <summary>Removes every patch this Harmony instance made (by its id).</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new System.ArgumentNullException(nameof(harmony));
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
