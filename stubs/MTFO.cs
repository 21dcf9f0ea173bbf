// Stand-in for MTFO: the custom data path under the BepInEx folder.
using BepInEx;

namespace MTFO.API
{
    public static class MTFOPathAPI
    {
        public static string CustomPath => Path.Combine(Paths.BepInExRootPath, "GameData", "Custom");
    }
}
