using Xunit;

public class SmokeTests
{
    [Fact]
    public void MainMenuShows()
    {
        using var game = new Game();
        var output = game.Run("show");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: Logged out", output);
    }
}
