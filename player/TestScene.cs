// The test scene, as the missing scene asset would hold it.
namespace Player
{
    public static partial class TestScene
    {
        public const string Name = "Test";

        public static void Build()
        {
            BuildDevices();
        }

        /// <summary>The trackers' play area and the external device synchronisation (TestScene.Devices.cs).</summary>
        static partial void BuildDevices();
    }
}
