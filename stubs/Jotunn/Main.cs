// Stand-in for Jotunn's main class: its GUID, its log, and a reset of every manager so each test starts clean.
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        public static void Reset()
        {
            PrefabManager.Reset();
            ItemManager.Reset();
            PieceManager.Reset();
            SynchronizationManager.Reset();
            LocalizationManager.Reset();
            GUIManager.Reset();
        }
    }
}
