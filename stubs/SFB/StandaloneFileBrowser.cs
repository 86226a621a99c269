// Stand-in for the StandaloneFileBrowser plugin (SFB): its open and save panels are answered on
// the console. The prompt goes to standard output and one line read from Console.In is the path
// (relative to the panel's directory); an empty line cancels.
using System;
using System.IO;
using System.Linq;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            string path = Ask("Open file", title, directory, "", extension);
            return path == "" ? new string[0] : new[] { path };
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            return Ask("Save file", title, directory, defaultName, extension);
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return Ask("Save file", title, directory, defaultName, string.Join(", ", (extensions ?? new ExtensionFilter[0]).Select(f => f.Name + " (" + string.Join(", ", f.Extensions) + ")")));
        }

        static string Ask(string panel, string title, string directory, string defaultName, string extensions)
        {
            Console.Out.WriteLine($"[{panel}] {title} (directory: {directory}, name: {defaultName}, extensions: {extensions}): type the path, or an empty line to cancel");
            Console.Out.Flush();
            string line = Console.In.ReadLine()?.Trim() ?? "";
            return line == "" ? "" : Path.GetFullPath(Path.Combine(directory ?? "", line));
        }
    }
}
