using System;
using DiscordRPC;

// Small wrapper over the DiscordRichPresence package: never throws into the launcher.
internal class DiscordRpcClient : IDisposable
{
    // Key of the large image uploaded to the Discord application.
    private const string LargeImageKey = "logo";

    private DiscordRPC.DiscordRpcClient client;
    private DateTime start = DateTime.UtcNow;

    public DiscordRpcClient(string applicationId)
    {
        try
        {
            client = new DiscordRPC.DiscordRpcClient(applicationId);
            client.Initialize();
        }
        catch
        {
            client = null;
        }
    }

    public void SetPresence(string details, string state, bool resetTimestamp, string largeImageText)
    {
        try
        {
            if (client == null) return;
            if (resetTimestamp) start = DateTime.UtcNow;
            client.SetPresence(new RichPresence
            {
                Details = details,
                State = state,
                Timestamps = new Timestamps(start),
                Assets = new Assets { LargeImageKey = LargeImageKey, LargeImageText = largeImageText }
            });
        }
        catch { }
    }

    public void Dispose()
    {
        try
        {
            if (client == null) return;
            // Discord also drops the presence when the connection closes.
            client.ClearPresence();
            client.Dispose();
        }
        catch { }
        client = null;
    }
}
