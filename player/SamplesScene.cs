// The samples scene: the three file-browser samples on buttons, with an output text.
namespace Player
{
    public static class SamplesScene
    {
        public const string Name = "samples";

        public static void Build()
        {
        }
    }
}
