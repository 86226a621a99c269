// The test scene, as the missing scene asset would hold it.
namespace Player
{
    public static class TestScene
    {
        public const string Name = "Test";

        public static void Build()
        {
        }
    }
}
