// Stand-in for BoneLib and the game's player rig: the rig and its health stand in for the game's
// own types, and the host sets the rig.
namespace BoneLib
{
    public static class Player
    {
        // Null while there is no rig, as while loading.
        public static RigManager RigManager { get; set; }
    }

    public class RigManager
    {
        // May be null too, before the rig is fully built.
        public Health health;
    }

    public class Health
    {
        public float curr_Health;
        public float max_Health;
    }
}
