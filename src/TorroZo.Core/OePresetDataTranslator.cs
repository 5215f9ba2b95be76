namespace TorroZo;

// Puts the platform's preset texts (default names) in an account's language. The presets are kept in
// English only, so the text comes back as given.
public static class OePresetDataTranslator
{
    public static Task<string> TranslateAsync(string text, long accountId) => Task.FromResult(text);
}
