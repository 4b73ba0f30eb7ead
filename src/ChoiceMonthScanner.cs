namespace BirthdayReminder;

/// <summary>Downloads one public month page for the Choice harvest.</summary>
public static class ChoiceMonthScanner
{
    /// <summary>The page text, or null when it cannot be had; a cancelled ct still throws.</summary>
    public static async Task<string?> FetchUrl(string url, CancellationToken ct)
    {
        try
        {
            return await PublicWeb.GetStringAsync(url, ct);
        }
        catch (HttpRequestException ex)
        {
            Logger.Log($"Public page not read ({url}): {ex.Message}");
            return null;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Not the caller's token, so this is the HttpClient timeout.
            Logger.Log($"Public page timed out ({url}): {ex.Message}");
            return null;
        }
    }
}
