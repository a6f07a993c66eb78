using System.Runtime.CompilerServices;

namespace LogTrawler_UI;

/// <summary>Windows Forms members that newer frameworks have and net48 (and Mono) lack.</summary>
internal static class WinFormsCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Kept with the box; net48 has no cue banner to draw it with.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
            }
        }
    }
}
