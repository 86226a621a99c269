// The samples scene: the three file-browser samples on buttons, with an output text.
namespace Player
{
    public static class SamplesScene
    {
        public const string Name = "samples";

        public static void Build()
        {
            var canvas = Ui.Go("Samples").transform;
            // Only the open sample gets an output text; the two save samples have none.
            var open = Ui.Add<CanvasSampleOpenFileText>("OpenFileText", canvas);
            open.Title = "Open File";
            open.Extension = "txt";
            open.output = Ui.Text("Output", canvas);
            Ui.Text("Text", open.transform, "Open text file");

            var image = Ui.Add<CanvasSampleSaveFileImage>("SaveFileImage", canvas);
            image.Title = "Save File";
            // Both save samples use the same file name and differ only by extension: "sample.png"
            // and "sample.txt".
            image.FileName = "sample";
            image.Extension = "png";
            Ui.Text("Text", image.transform, "Save red image");

            var text = Ui.Add<CanvasSampleSaveFileText>("SaveFileText", canvas);
            text.Title = "Save File";
            text.FileName = "sample";
            text.Extension = "txt";
            Ui.Text("Text", text.transform, "Save sample text");
        }
    }
}
