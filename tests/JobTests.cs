public class JobTests
{
    [Fact]
    public async Task HeartbeatIsAcknowledgedWithItsSessionId()
    {
        await using var bridge = await BridgeClient.StartAsync(bootstrap: false);

        await bridge.SendAsync(new { type = "heartbeat", payload = new { sessionId = "s1" } });

        var ack = await bridge.ReceiveAsync("heartbeat_ack");
        Assert.Equal("s1", ack.GetProperty("payload").GetProperty("sessionId").GetString());
    }
}
