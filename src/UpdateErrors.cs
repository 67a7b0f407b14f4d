namespace TalkBible;

/// <summary>Turns an update failure into a sentence a blind user can act on.</summary>
internal static class UpdateErrors
{
    /// <summary>
    /// The 404 case must stay above the general HttpRequestException case, or it would never match.
    /// Anything else shows its own message, such as Updater's InvalidDataException texts.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        // .NET Framework's HttpRequestException has no StatusCode; the code is in its message.
        HttpRequestException { Message: var m } when m.Contains("404") =>
            "The update isn't on the website yet. Try again later.",
        HttpRequestException =>
            "TalkBible couldn't reach nordatia.example. Check your internet connection and try again.",
        TaskCanceledException =>
            "The website took too long to answer. Try again later.",
        System.Text.Json.JsonException =>
            "The update information on the website couldn't be read.",
        _ => ex.Message,
    };
}
