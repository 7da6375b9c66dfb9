using System;
internal class DiscordRpcClient : IDisposable
{
    public DiscordRpcClient(string applicationId) { }
    public void SetPresence(string details, string state, bool resetTimestamp, string largeImageText) { }
    public void Dispose() { }
}
