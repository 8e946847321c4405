using Xunit;
using Xunit.Abstractions;

namespace Pelrevio.Tests.Jobs;

public class ZzScratchDevE
{
    private readonly ITestOutputHelper _out;
    public ZzScratchDevE(ITestOutputHelper output) { _out = output; }

    [Fact]
    public async Task Loop()
    {
        for (var n = 0; n < 5; n++)
        {
            await using var app = await AppSession.StartAsync();
            app.WaitFor("== LoginChoiceDialog");
            var s = app.SignIn("bob@northwind.example", "Bob#Vault2");
            for (var i = 0; i < 10 && !s.Contains("Choose Unlock Method"); i++) s = app.Do("wait 1");
            _out.WriteLine($"---- {n}: " + (s.Contains("Choose Unlock Method") ? "ok" : s));
        }
    }
}
