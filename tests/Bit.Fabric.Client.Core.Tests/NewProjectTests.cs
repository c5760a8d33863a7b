/*
 * Exercises NewProjectState as the collector for the new-project form. Each call records one
 * choice, and Answers derives the code name, device list, command arguments and share link from
 * those choices. Restore rebuilds a state from any key lookup, here the share link's query.
 * NewProjectAnswers also checks names and proposes a valid one.
 */
using Bit.Fabric.Client.Core.Components.Pages.NewProject;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Tests;

public class NewProjectTests
{
    [Fact]
    public void AnswersGiveTheCommandForThem()
    {
        var state = new NewProjectState();
        // Surrounding spaces are trimmed and the words are joined with capitals, which gives the
        // CodeName MyShop.
        state.Rename("  my shop ");
        state.PickComputer(NewProjectComputer.Linux);
        state.PickDatabase(NewProjectDatabase.MySql);
        state.SendErrorsTo(NewProjectErrors.Sentry);
        state.SwitchDevice(NewProjectDevice.Android, true);
        state.SwitchDevice(NewProjectDevice.Windows, true); // a Windows app can't be built on Linux
        // The value on is sent as --redis true in the arguments.
        state.SetTemplateOption("redis", "on");

        var answers = state.Answers;

        Assert.Equal("MyShop", answers.CodeName);
        Assert.Equal([NewProjectDevice.Android], answers.Devices);
        // Options not picked here, such as the framework and the files storage, still appear with
        // their defaults, and the flags follow a fixed order that ends with --yes.
        Assert.Equal("new MyShop --database MySql --errors Sentry --framework net11.0 --filesStorage S3 --redis true --platforms android --yes", answers.BitNewArguments);
        // LineFor wraps the same arguments in the install command for the chosen computer: a shell
        // pipe for Linux and a PowerShell script block for Windows.
        Assert.Equal("curl -fsSL https://selvavex.example/install.sh | bash -s -- " + answers.BitNewArguments,
            NewProjectAnswers.LineFor(answers.Computer, answers.BitNewArguments));
        Assert.StartsWith("& ([scriptblock]::Create((irm https://selvavex.example/install.ps1))) new", NewProjectAnswers.LineFor(NewProjectComputer.Windows, answers.BitNewArguments));
    }

    [Fact]
    public void TheShareLinkRestoresTheAnswers()
    {
        var state = new NewProjectState();
        state.Rename("Shop");
        state.Aim(NewProjectGoal.Try);
        state.StartWith(NewProjectStart.Store);
        state.Serve(isOneOrganization: true);
        state.SwitchPush(false);
        state.SwitchDevice(NewProjectDevice.Ios, true);
        state.SetTemplateOption("theme", "material");

        // The link's query holds every answer, so reading each key from it is enough to rebuild
        // the state.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(state.Answers.ShareLink).Query);
        var restored = new NewProjectState();
        restored.Restore(key => query[key]);

        Assert.Equal(state.Answers.ShareLink, restored.Answers.ShareLink);
        Assert.True(restored.Answers.IsTry);
        // Sqlite is reported even though no database was picked on either state.
        Assert.Equal(NewProjectDatabase.Sqlite, restored.Answers.Database);
        Assert.Contains("--try", restored.Answers.BitNewArguments);
    }

    /// <summary>
    /// A leading digit is dropped, a name with no usable Latin letters falls back to DefaultName,
    /// and an accented letter is removed while the space stays.
    /// </summary>
    [Theory]
    [InlineData("2 fast", "fast")]
    [InlineData("فروشگاه", NewProjectAnswers.DefaultName)]
    [InlineData("Café Shop", "Caf Shop")]
    public void AnInvalidNameIsRefusedWithASuggestion(string name, string suggestion)
    {
        var answers = new NewProjectAnswers { Name = name };

        Assert.False(answers.IsNameValid);
        Assert.Equal(suggestion, answers.SuggestedName);
        // Each suggestion must pass the same check itself, so taking the suggestion is never
        // refused.
        Assert.True(new NewProjectAnswers { Name = answers.SuggestedName }.IsNameValid);
    }
}
