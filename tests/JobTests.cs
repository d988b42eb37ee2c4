using MioGame;
using MioGame.GlobalFunctions;
using MioModdingApi;

public unsafe class JobTests
{
    [Fact]
    public void LoadingPutsFiveOptionsOnThePageAndConnectsTheHooks()
    {
        var s = new Session();
        Assert.Equal("Boss Refight Mod", s.page.Title);
        Assert.True(((ToggleOption)s.page.Find("close_menu")).Value);
        Assert.False(((ToggleOption)s.page.Find("health_info")).Value);
        Assert.False(((ToggleOption)s.page.Find("heal_start")).Value);
        Assert.Equal(Key.KEY_MINUS, ((KeybindOption)s.page.Find("menu_keybind")).Key);
        var wait = (NumberOption)s.page.Find("wait_time");
        Assert.Equal((0, 10, 2), (wait.Min, wait.Max, wait.Value));
        Assert.Contains("Connected hooks", s.log.ToString());
        Assert.Contains("Registered options", s.log.ToString());
        s.PressMenuKey();
        Assert.Equal("Boss Fights", s.Menu[0]);
    }
}
