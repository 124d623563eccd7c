// Stand-in for StandaloneFileBrowser (SFB): the open-file dialog answers with the path the host gave (`file PATH`).
namespace SFB
{
    // The host's answer stands for what the user picked, so the filter is not applied.
    public struct ExtensionFilter
    {
        public ExtensionFilter(string filterName, params string[] filterExtensions) { }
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
