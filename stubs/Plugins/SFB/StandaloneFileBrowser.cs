// Stand-in for StandaloneFileBrowser (SFB): the open-file dialog answers with the path the host gave (`file PATH`).
namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public static class StandaloneFileBrowser
    {
        internal static string nextAnswer; // null = the user cancels; consumed by the next dialog

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            var answer = nextAnswer;
            nextAnswer = null;
            UnityEngine.Debug.Log($"[SFB] {title}: {answer ?? "(cancelled)"}");
            return string.IsNullOrEmpty(answer) ? new string[0] : new[] { answer };
        }
    }
}
