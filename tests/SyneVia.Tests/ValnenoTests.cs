namespace SyneVia.Tests;

[Collection("program")]
public sealed class ValnenoTests(ProgramFixture program)
{
    [Fact]
    public async Task StateStartsAsleepWithTheLocalBrain()
    {
        using var client = await program.SignInAsync("nora");
        var state = await ProgramFixture.JsonAsync(await client.GetAsync("/api/v1/valneno/state"));
        Assert.False(state.GetProperty("awake").GetBoolean());
        Assert.True(state.GetProperty("idleMinutes").GetInt32() > 0);
    }
}
