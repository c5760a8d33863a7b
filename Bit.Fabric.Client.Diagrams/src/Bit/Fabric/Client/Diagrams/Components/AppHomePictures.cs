/*
 * Builds three fixed diagram descriptions for the home page, each a picture made of boxes and the
 * lines that join them. Each method looks up its text through the injected localizer when it is
 * called, then places every box twice through At: once in a frame 1040 units wide and once in one
 * 320 units wide. Lines name their end boxes by the same string ids the boxes carry. The methods
 * share only the localizer, can be called in any order, and each call returns a newly built
 * picture.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;
using Bit.Fabric.Client.Diagrams.Components;

namespace Bit.Fabric.Client.Diagrams.Components;
/// <summary>
/// Builds the diagram examples shown on the localized app home page.
/// </summary>
public sealed class AppHomePictures
{
    /// <summary>
    /// Set once in the constructor and only read afterwards; each build method reads all its
    /// strings from it.
    /// </summary>
    private readonly IStringLocalizer<AppStrings> localizer;

    /// <param name="localizer">Runtime strings for app-home picture labels and explanations.</param>
    public AppHomePictures(IStringLocalizer<AppStrings> localizer)
    {
        // Nothing is looked up here, so every string is resolved later, when one of the picture
        // methods runs.
        this.localizer = localizer;
    }

    /// <summary>Creates an explicit source-art frame; everything in the picture is relative to it.</summary>
    private static AppHomePictureArea At(double x, double y, double width, double height)
    {
        // Arguments go in x, y, width, height order. For a box with a ParentId the origin is the
        // parent room's corner: the website chip's wide At(32, 56, 336, 64) ends at 368 inside the
        // 400-wide server, leaving 32 on each side.
        return new AppHomePictureArea(x, y, width, height);
    }

    /// <summary>Builds "Going Live", from replacing a system to retiring the old system.</summary>
    public AppHomePicture GoingLive()
    {
        // Box texts are read into locals first so that the box list below stays compact. Line
        // labels are read inline where the line is built.
        var servedLabel = localizer["AppHomeGoingLiveServed"];
        var servedText = localizer["AppHomeGoingLiveServedText"];
        var oldLabel = localizer["AppHomeGoingLiveOld"];
        var dataLabel = localizer["AppHomeGoingLiveData"];
        var newLabel = localizer["AppHomeGoingLiveNew"];
        var bothLabel = localizer["AppHomeGoingLiveBoth"];
        var goneLabel = localizer["AppHomeGoingLiveGone"];

        // The two numbers sit a little below the lowest box edge in each layout. Wide boxes here
        // end at y 356 (300 + 56) against 370, and narrow ones at 596 (536 + 60) against 640.
        return new AppHomePicture("going-live", localizer["AppHomeGoingLivePicture"], 370, 640,
            new[]
            {
                // Each box gets its wide-layout rectangle first, then its narrow-layout one.
                new AppHomePictureBox("served", "People", servedLabel, servedText, At(0, 0, 1040, 72), At(0, 0, 320, 96)) { Kind = AppHomePictureKind.Bar, Tone = AppHomePictureTone.Good, Step = 0 },
                new AppHomePictureBox("old", "ThisPC", oldLabel, null, At(0, 112, 640, 60), At(0, 136, 320, 60)) { Kind = AppHomePictureKind.Bar },
                new AppHomePictureBox("data", "Database", dataLabel, null, At(0, 212, 300, 60), At(0, 236, 320, 60)) { Kind = AppHomePictureKind.Bar, Step = 1 },
                new AppHomePictureBox("new", "Rocket", newLabel, null, At(340, 212, 700, 60), At(0, 336, 320, 60)) { Kind = AppHomePictureKind.Bar, Tone = AppHomePictureTone.Good, Step = 2 },
                new AppHomePictureBox("both", "Sync", bothLabel, null, At(340, 300, 300, 56), At(0, 436, 320, 60)) { Kind = AppHomePictureKind.Chip, Step = 3 },
                new AppHomePictureBox("gone", "CheckMark", goneLabel, null, At(740, 300, 300, 56), At(0, 536, 320, 60)) { Kind = AppHomePictureKind.Chip, Tone = AppHomePictureTone.Good, Step = 4 }
            },
            new[]
            {
                // Explicit sides keep both directions readable after the desktop/narrow
                // geometry changes.
                new AppHomePictureLine("data", "new") { Flows = true },
                new AppHomePictureLine("new", "both") { WideFrom = "b", WideTo = "t", NarrowFrom = "b", NarrowTo = "t" },
                new AppHomePictureLine("both", "gone") { Flows = true, Tone = AppHomePictureTone.Good }
            });
    }

    /// <summary>Builds "public website + database protection".</summary>
    public AppHomePicture Protection()
    {
        // Anyone, front and staff each have both a label and an explanation text. The other boxes
        // get null for their text.
        var anyoneLabel = localizer["AppHomeProtectionAnyone"];
        var anyoneText = localizer["AppHomeProtectionAnyoneText"];
        var visitorsLabel = localizer["AppHomeProtectionVisitors"];
        var frontLabel = localizer["AppHomeProtectionFront"];
        var frontText = localizer["AppHomeProtectionFrontText"];
        var serverLabel = localizer["AppHomeProtectionServer"];
        var websiteLabel = localizer["AppHomeProtectionWebsite"];
        var dataLabel = localizer["AppHomeProtectionData"];
        var dashboardsLabel = localizer["AppHomeProtectionDashboards"];
        var staffLabel = localizer["AppHomeProtectionStaff"];
        var staffText = localizer["AppHomeProtectionStaffText"];
        var teamLabel = localizer["AppHomeProtectionTeam"];

        // The wide height 440 clears the server room, which reaches y 420. The narrow team box
        // ends at 936 (872 + 64) against 1070. In the wide frame the server spans x 640 to 1040,
        // the full frame width.
        return new AppHomePicture("protection", localizer["AppHomeProtectionPicture"], 440, 1070,
            new[]
            {
                // The server is a room; the website, database and dashboards sit inside it,
                // with rectangles relative to the room.
                new AppHomePictureBox("anyone", "Warning", anyoneLabel, anyoneText, At(0, 150, 200, 118), At(0, 0, 320, 96)) { Tone = AppHomePictureTone.Bad },
                new AppHomePictureBox("visitors", "People", visitorsLabel, null, At(0, 20, 200, 72), At(0, 136, 320, 64)) { Step = 0 },
                new AppHomePictureBox("front", "Shield", frontLabel, frontText, At(290, 0, 240, 112), At(0, 236, 320, 104)) { Tone = AppHomePictureTone.Good, Step = 1 },
                new AppHomePictureBox("server", null, serverLabel, null, At(640, 0, 400, 420), At(0, 380, 320, 300)) { Kind = AppHomePictureKind.Room },
                new AppHomePictureBox("website", "Globe", websiteLabel, null, At(32, 56, 336, 64), At(16, 44, 288, 64)) { Kind = AppHomePictureKind.Chip, ParentId = "server", Step = 2 },
                new AppHomePictureBox("database", "Database", dataLabel, null, At(32, 182, 336, 64), At(16, 132, 288, 64)) { Kind = AppHomePictureKind.Chip, ParentId = "server" },
                new AppHomePictureBox("dashboards", "BarChartVerticalFill", dashboardsLabel, null, At(32, 308, 336, 64), At(16, 220, 288, 64)) { Kind = AppHomePictureKind.Chip, ParentId = "server", Step = 4 },
                new AppHomePictureBox("staff", "Lock", staffLabel, staffText, At(290, 300, 240, 120), At(0, 720, 320, 112)) { Tone = AppHomePictureTone.Good, Step = 3 },
                new AppHomePictureBox("team", "Contact", teamLabel, null, At(0, 328, 200, 72), At(0, 872, 320, 64)) { Step = 2 }
            },
            new[]
            {
                // Public visitors pass through the front door to the website; staff go
                // through their own entrance to the dashboards. The dashed line marks the
                // way into the server that does not exist.
                new AppHomePictureLine("visitors", "front") { Flows = true },
                new AppHomePictureLine("front", "website") { Flows = true, Tone = AppHomePictureTone.Good },
                new AppHomePictureLine("website", "database") { WideFrom = "b", WideTo = "t" },
                new AppHomePictureLine("dashboards", "database") { WideFrom = "t", WideTo = "b", NarrowFrom = "t", NarrowTo = "b" },
                new AppHomePictureLine("team", "staff") { Flows = true, NarrowFrom = "t", NarrowTo = "b" },
                new AppHomePictureLine("staff", "dashboards") { Flows = true, Tone = AppHomePictureTone.Good, NarrowFrom = "t", NarrowTo = "b" },
                new AppHomePictureLine("anyone", "server") { Tone = AppHomePictureTone.Bad, Dashed = true, Label = localizer["AppHomeProtectionNoWayIn"], WideFrom = "r", WideTo = "l", NarrowFrom = "r", NarrowTo = "r" }
            });
    }

    /// <summary>Builds "AI making an app, according to AI-DLC".</summary>
    public AppHomePicture AiDlc()
    {
        // Every step in this picture has both a label and an explanation, so all eight boxes below
        // pass a text.
        var askLabel = localizer["AppHomeAiDlcAsk"];
        var askText = localizer["AppHomeAiDlcAskText"];
        var questionsLabel = localizer["AppHomeAiDlcQuestions"];
        var questionsText = localizer["AppHomeAiDlcQuestionsText"];
        var planLabel = localizer["AppHomeAiDlcPlan"];
        var planText = localizer["AppHomeAiDlcPlanText"];
        var designLabel = localizer["AppHomeAiDlcDesign"];
        var designText = localizer["AppHomeAiDlcDesignText"];
        var buildLabel = localizer["AppHomeAiDlcBuild"];
        var buildText = localizer["AppHomeAiDlcBuildText"];
        var testsLabel = localizer["AppHomeAiDlcTests"];
        var testsText = localizer["AppHomeAiDlcTestsText"];
        var reviewLabel = localizer["AppHomeAiDlcReview"];
        var reviewText = localizer["AppHomeAiDlcReviewText"];
        var readyLabel = localizer["AppHomeAiDlcReady"];
        var readyText = localizer["AppHomeAiDlcReadyText"];

        // Wide boxes in each row are spaced 50 apart: ask ends at 180 and questions starts at 230,
        // and build ends at 240 and tests starts at 290. The last box of each row ends at x 1040,
        // as design at 790 + 250 and ready at 850 + 190 show. Narrow boxes start every 140 units,
        // except that design is 124 tall. That pushes build to 580, which is 420 + 124 + 36. The
        // wide height 380 clears the second row's bottom at 372, and the narrow 1130 clears
        // ready's bottom at 1104.
        return new AppHomePicture("ai-dlc", localizer["AppHomeAiDlcPicture"], 380, 1130,
            new[]
            {
                // Wide uses two rows of four steps; narrow stacks all steps in one column.
                new AppHomePictureBox("ask", "Contact", askLabel, askText, At(0, 0, 180, 132), At(0, 0, 320, 104)) { Step = 0 },
                new AppHomePictureBox("questions", "Chat", questionsLabel, questionsText, At(230, 0, 240, 132), At(0, 140, 320, 104)) { Step = 1 },
                new AppHomePictureBox("plan", "Edit", planLabel, planText, At(520, 0, 220, 132), At(0, 280, 320, 104)) { Step = 2 },
                new AppHomePictureBox("design", "Color", designLabel, designText, At(790, 0, 250, 132), At(0, 420, 320, 124)) { Step = 3 },
                new AppHomePictureBox("build", "Code", buildLabel, buildText, At(0, 240, 240, 132), At(0, 580, 320, 104)) { Step = 4 },
                new AppHomePictureBox("tests", "TestBeaker", testsLabel, testsText, At(290, 240, 240, 132), At(0, 720, 320, 104)) { Step = 5 },
                new AppHomePictureBox("review", "Search", reviewLabel, reviewText, At(580, 240, 220, 132), At(0, 860, 320, 104)) { Step = 6 },
                new AppHomePictureBox("ready", "CheckMark", readyLabel, readyText, At(850, 240, 190, 132), At(0, 1000, 320, 104)) { Tone = AppHomePictureTone.Good, Step = 7 }
            },
            new[]
            {
                // In the wide layout the approval line runs from the bottom of Design
                // down to the top of Build, where the second row starts.
                new AppHomePictureLine("ask", "questions") { Flows = true },
                new AppHomePictureLine("questions", "plan") { Flows = true },
                new AppHomePictureLine("plan", "design") { Flows = true },
                new AppHomePictureLine("design", "build") { Flows = true, Tone = AppHomePictureTone.Good, Label = localizer["AppHomeAiDlcYouApprove"], WideFrom = "b", WideTo = "t" },
                new AppHomePictureLine("build", "tests") { Flows = true },
                new AppHomePictureLine("tests", "review") { Flows = true },
                new AppHomePictureLine("review", "ready") { Flows = true, Tone = AppHomePictureTone.Good }
            });
    }
}
