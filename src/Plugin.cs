/*
 * BepInEx entry point that applies every Harmony patch class in this assembly on load. On unload
 * it clears the mod's forge state and removes its patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ValtaRia
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "tinker.valheim.forgeofgoodtential";
        public const string Name = "Tinker's Forge of Goodtential";
        public const string Version = "0.6.1";

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Guid);
            // Each type is patched separately, so a failure in one patch class is logged and the
            // remaining types are still patched.
            foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception exception)
                {
                    Logger.LogError("Couldn't patch " + type.Name + ": " + exception.Message);
                }
            }
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            // Restore only state created by this mod and unpatch only its
            // own Harmony instance.
            ForgeContext.Restore();
            ForgeSelection.ResetAll();
            ForgeIdolSound.Cleanup();
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
