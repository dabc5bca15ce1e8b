// Stand-in for the GTFS-realtime bindings (TransitRealtime): a text with its translations, shaped like the generated message.
namespace TransitRealtime;

/// <summary>
/// A text given in one or more languages.
/// </summary>
public class TranslatedString
{
    public List<Types.Translation> Translation { get; } = [];

    public static class Types
    {
        /// <summary>
        /// One language's text; Language may be empty (the feed's default).
        /// </summary>
        public class Translation
        {
            public string Text { get; set; } = "";

            public string Language { get; set; } = "";
        }
    }
}
