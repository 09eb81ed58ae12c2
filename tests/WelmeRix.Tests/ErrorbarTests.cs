/*
 * Tests the Errorbar view model: which messages it shows, its text and visibility, and when it
 * calls its change callback.
 */
using WelmeRix.ViewModels.Errorbar;
using Xunit;

public class ErrorbarTests
{
    [Fact]
    public void ShowsTheTextsOfTheShownMessagesAndReportsOnlyChanges()
    {
        var changes = 0;
        var errorbar = new Errorbar(() => changes++);
        Assert.False(errorbar.IsVisible);

        errorbar.Show(ErrorMessage.Device);
        errorbar.Show(ErrorMessage.Device);
        errorbar.Show(ErrorMessage.Charger);

        // Each shown message's text is followed by two spaces. Showing Device twice adds it only
        // once and counts one change, so three Show calls give two changes.
        Assert.Equal("Please connect the device  Please connect the charger  ", errorbar.Text);
        Assert.True(errorbar.IsVisible);
        Assert.Equal(2, changes);

        errorbar.Hide(ErrorMessage.Device);
        errorbar.Hide(ErrorMessage.Charger);
        Assert.Equal(string.Empty, errorbar.Text);
        Assert.False(errorbar.IsVisible);
        // Each Hide that removes a message counts one change, which takes the count from 2 to 4.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void ADisposedBarStillUpdatesButReportsNothing()
    {
        var changes = 0;
        var errorbar = new Errorbar(() => changes++);
        errorbar.Dispose();

        errorbar.Show(ErrorMessage.FluoPower);

        Assert.Equal(0, changes);
        Assert.Equal("The power cable of the fluorescence led is plugged out. Please plug it in.  ", errorbar.Text);
    }
}
