/*
 * Draws an AppHomePicture as a static diagram on a BlowCanvas, animated but not interactive.
 * BuildRenderTree first renders a BitMediaQuery whose OnChange reports whether the screen is below
 * the medium breakpoint. ScreenChanged stores that answer, and Build turns the picture's boxes and
 * lines into nodes and edges for that screen size and text direction. The canvas appears only
 * after the first answer and is keyed by the layout, so each new layout gets a fresh canvas that
 * fits itself on init. RenderNode and RenderBox draw each node with hidden connection handles, an
 * entrance staggered by step and a looping highlight that moves through the steps in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bit.BlazorUI;
using Bit.Blow;
using Bit.Bmotion;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Diagrams.Components
{
    /// <summary>
    /// Renders an <see cref="AppHomePicture"/> as a non-interactive diagram: the authored boxes
    /// become nodes pinned at their wide or narrow positions, mirrored under right-to-left text,
    /// and the authored lines become edges between their sides.
    /// </summary>
    public class AppHomePictureView : ComponentBase
    {
        /// <summary>
        /// Seconds each step gets in one highlight cycle; LightOf multiplies it by the step count,
        /// so four steps loop every 5.2 seconds.
        /// </summary>
        private const double StepSeconds = 1.3;
        /// <summary>
        /// Keeps the canvas itself left-to-right, so right-to-left layout comes only from the
        /// positions Build mirrors; each box sets its own text direction in RenderBox.
        /// </summary>
        private const string CanvasStyle = "--bit-blow-bg:transparent;direction:ltr";
        /// <summary>
        /// Added with no value to each element this component opens itself, so the component's
        /// scoped stylesheet rules match them.
        /// </summary>
        private const string ScopeAttribute = "b-fh78lknbih";
        /// <summary>
        /// Handles exist only as anchor points for edges, so they are invisible and ignore the
        /// pointer.
        /// </summary>
        private const string HiddenHandleStyle = "opacity:0;pointer-events:none";

        /// <summary>
        /// Opacity keyframes for the step highlight: dark, lit in the middle, dark again; LightOf
        /// supplies the five matching keyframe times.
        /// </summary>
        private static readonly double[] Light = { 0d, 0d, 1d, 0d, 0d };

        /// <summary>
        /// Handle side codes paired with canvas positions; RenderNode emits a source and a target
        /// handle for each, and Build forms edge handle ids from the same codes.
        /// </summary>
        private static readonly (string Side, BlowPosition Position)[] Sides =
        {
            ("l", BlowPosition.Left),
            ("r", BlowPosition.Right),
            ("t", BlowPosition.Top),
            ("b", BlowPosition.Bottom),
        };

        /// <summary>
        /// Shared by the initial fit and every pane-resize refit, leaving a small margin around the
        /// picture.
        /// </summary>
        private readonly BlowFitViewOptions fitOptions = new BlowFitViewOptions { Padding = 0.04 };
        private List<BlowNode> nodes = new List<BlowNode>();
        private List<BlowEdge> edges = new List<BlowEdge>();

        /// <summary>
        /// Stays false until BitMediaQuery first reports, which keeps the canvas out of the tree
        /// until the narrow flag is known.
        /// </summary>
        private bool isAnswered;
        private bool isNarrow;
        /// <summary>
        /// Identity of the last layout Build produced; it is also the render key of the canvas.
        /// </summary>
        private string layoutKey;
        /// <summary>
        /// Filled by the reference capture once the canvas renders; null before that.
        /// </summary>
        private BlowCanvas canvas;

        [Inject]
        private IServiceProvider Services { get; set; }

        [Parameter]
        [EditorRequired]
        public AppHomePicture Picture { get; set; }

        [Parameter]
        public BitDir? Dir { get; set; }

        private bool IsRtl => Dir == BitDir.Rtl;

        private string TextDir => IsRtl ? "rtl" : "ltr";

        /// <summary>
        /// Pane height in pixels for the current screen size.
        /// </summary>
        private double height => isNarrow ? Picture.NarrowHeight : Picture.WideHeight;

        protected override void OnInitialized()
        {
            // Motion services are set up only when running in the browser.
            if (OperatingSystem.IsBrowser())
            {
                BitBmotion.ConfigureBmotionServices(Services, _ => { });
            }
        }

        protected override void OnParametersSet()
        {
            // Build returns at once when picture id, screen size and direction are unchanged, so
            // re-rendering with the same parameters keeps the existing lists.
            Build();
        }

        private void FitToPane()
        {
            // Refits to the new pane size; does nothing if the canvas has not rendered yet.
            canvas?.FitView(fitOptions);
        }

        private void ScreenChanged(bool narrow)
        {
            // Records the first media-query answer so the canvas can render, then rebuilds for the
            // new width.
            isAnswered = true;
            isNarrow = narrow;
            Build();
        }

        private void Build()
        {
            // With id p1, a wide right-to-left screen gives the key p1-False-True.
            var key = $"{Picture.Id}-{isNarrow}-{IsRtl}";
            if (key == layoutKey)
            {
                return;
            }
            layoutKey = key;

            // The picture's width is the rightmost edge among top-level boxes for the current
            // size, and is the mirror span for boxes without a parent. Max throws if no box is
            // top-level.
            var pictureWidth = Picture.Boxes
                .Where(b => b.ParentId == null)
                .Max(b => AreaOf(b).X + AreaOf(b).Width);
            // Lookup for parent widths; box ids must be unique or ToDictionary throws, and every
            // ParentId must name a box.
            var boxes = Picture.Boxes.ToDictionary(b => b.Id);

            nodes = Picture.Boxes.Select(box =>
            {
                var area = AreaOf(box);
                // A child is mirrored within its parent's width, a top-level box within the
                // picture width.
                var containerWidth = box.ParentId != null ? AreaOf(boxes[box.ParentId]).Width : pictureWidth;
                // Under right-to-left, X becomes containerWidth - X - Width. With width 800, a box
                // at X 100 and width 200 moves to X 500, so its right gap equals its old left gap.
                // Style clears the node's own chrome so only RenderBox's markup shows.
                return new BlowNode
                {
                    Id = box.Id,
                    Type = "picture-box",
                    Data = box,
                    ParentId = box.ParentId,
                    Position = new BlowXYPosition(IsRtl ? containerWidth - area.X - area.Width : area.X, area.Y),
                    Width = area.Width,
                    Height = area.Height,
                    Label = box.Title,
                    Style = "padding:0;border:0;background:transparent;box-shadow:none;border-radius:0",
                };
            }).ToList();

            // One edge per line, with an id joining both ends, so two lines between the same
            // ordered pair would share an id. Handle ids pick the side for the current size,
            // mirrored by Side, to match the s- and t- handles from RenderNode. Labels are dropped
            // on narrow screens, tone sets stroke and label colour, Dashed adds a dash pattern and
            // Flows animates the edge.
            edges = Picture.Lines.Select(line => new BlowEdge
            {
                Id = line.From + "-" + line.To,
                Source = line.From,
                Target = line.To,
                SourceHandle = "s-" + Side(isNarrow ? line.NarrowFrom : line.WideFrom),
                TargetHandle = "t-" + Side(isNarrow ? line.NarrowTo : line.WideTo),
                Type = BlowEdgeType.SmoothStep,
                PathOptions = new BlowEdgePathOptions { Offset = 6 },
                Animated = line.Flows,
                Stroke = StrokeOf(line.Tone),
                StrokeWidth = 2,
                Selectable = false,
                Focusable = false,
                Style = line.Dashed ? "stroke-dasharray:6 6" : null,
                Label = isNarrow ? null : line.Label,
                LabelStyle = "fill:" + StrokeOf(line.Tone) + ";font-weight:600;font-size:13px",
                LabelBgStyle = "fill:var(--bit-clr-bg-pri)",
                LabelBgPaddingX = 6,
                LabelBgPaddingY = 3,
            }).ToList();
        }

        /// <summary>
        /// Picks the authored area for the current screen size.
        /// </summary>
        private AppHomePictureArea AreaOf(AppHomePictureBox box) => isNarrow ? box.Narrow : box.Wide;

        private string Side(string side)
        {
            // Only left and right swap under right-to-left; top, bottom and any other code pass
            // through unchanged.
            if (IsRtl)
            {
                switch (side)
                {
                    case "l":
                        return "r";
                    case "r":
                        return "l";
                }
            }
            return side;
        }

        private static string StrokeOf(AppHomePictureTone tone)
        {
            // Edge colours as theme CSS variables; any tone besides Good and Bad uses the
            // secondary foreground colour.
            switch (tone)
            {
                case AppHomePictureTone.Good:
                    return "var(--bit-clr-suc)";
                case AppHomePictureTone.Bad:
                    return "var(--bit-clr-err)";
                default:
                    return "var(--bit-clr-fg-sec)";
            }
        }

        private static BitColor? ColorOf(AppHomePictureTone tone)
        {
            // Icon colour for a tone; null leaves BitIcon's own default for neutral tones.
            switch (tone)
            {
                case AppHomePictureTone.Good:
                    return BitColor.Success;
                case AppHomePictureTone.Bad:
                    return BitColor.Error;
                default:
                    return null;
            }
        }

        private static BmotionTransition EnterOf(AppHomePictureBox box)
        {
            // The entrance is delayed 0.12 s per step, so step 3 starts 0.36 s in; boxes without a
            // step start at once.
            return Bm.Spring(120, 20, 1).WithDelay(box.Step.GetValueOrDefault() * 0.12);
        }

        private BmotionTransition LightOf(int step)
        {
            // Number of steps is the highest step plus one, with missing steps counted as 0.
            var count = Picture.Boxes.Max(b => b.Step.GetValueOrDefault()) + 1;
            // Keyframe times for the Light values: dark until step/count, brightest halfway
            // through the step's slot, dark again at (step+1)/count. With count 4 and step 1 they
            // are 0, 0.25, 0.375, 0.5, 1 over a 5.2 s loop. The clamps keep the times strictly
            // increasing when step 0 would give 0 or the last step would give 1.
            var times = new[]
            {
                0d,
                Math.Max((double)step / count, 0.001),
                (step + 0.5) / count,
                Math.Min((double)(step + 1) / count, 0.999),
                1d,
            };
            // One loop spans every step and repeats forever, so the highlight passes through the
            // boxes in step order.
            return Bm.Tween(count * StepSeconds, BmotionEase.Linear, 0, BmotionRepeat.Forever, times);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Reports whether the screen is below the medium breakpoint; OnChange drives
            // ScreenChanged and thus Build.
            builder.OpenComponent<BitMediaQuery>(0);
            builder.AddComponentParameter(1, "ScreenQuery", (BitScreenQuery?)BitScreenQuery.LtMd);
            builder.AddComponentParameter(2, "OnChange", EventCallback.Factory.Create<bool>(this, ScreenChanged));
            builder.AddComponentParameter(3, "NoWrapper", true);
            builder.CloseComponent();

            builder.OpenComponent<BmotionConfig>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPicture);
            builder.CloseComponent();
        }

        private void RenderPicture(RenderTreeBuilder builder)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ahp");
            // Invariant culture keeps a dot as the decimal separator in the CSS value, whatever
            // the user's locale.
            builder.AddAttribute(9, "style", "height:" + height.ToString(CultureInfo.InvariantCulture) + "px");
            builder.AddAttribute(10, "role", "img");
            builder.AddAttribute(11, "aria-label", Picture.AriaLabel);
            builder.AddAttribute(12, ScopeAttribute);
            // Before the first screen-size answer only the empty, sized container is rendered.
            if (isAnswered)
            {
                builder.OpenComponent<BlowCanvas>(13);
                builder.AddComponentParameter(14, "Nodes", nodes);
                builder.AddComponentParameter(15, "Edges", edges);
                builder.AddComponentParameter(16, "FitViewOnInit", true);
                builder.AddComponentParameter(17, "FitViewOptions", fitOptions);
                builder.AddComponentParameter(18, "OnPaneResize", EventCallback.Factory.Create<BlowDimensions>(this, FitToPane));
                // Fitting may shrink the picture down to 30% but never enlarge it past its
                // authored size.
                builder.AddComponentParameter(19, "MinZoom", 0.3);
                builder.AddComponentParameter(20, "MaxZoom", 1d);
                // Dragging, connecting, focus, selection, panning and zooming are all switched
                // off.
                builder.AddComponentParameter(21, "NodesDraggable", false);
                builder.AddComponentParameter(22, "NodesConnectable", false);
                builder.AddComponentParameter(23, "NodesFocusable", false);
                builder.AddComponentParameter(24, "EdgesFocusable", false);
                builder.AddComponentParameter(25, "EdgesReconnectable", false);
                builder.AddComponentParameter(26, "ElementsSelectable", false);
                builder.AddComponentParameter(27, "PanOnDrag", false);
                builder.AddComponentParameter(28, "ZoomOnScroll", false);
                builder.AddComponentParameter(29, "ZoomOnPinch", false);
                builder.AddComponentParameter(30, "ZoomOnDoubleClick", false);
                builder.AddComponentParameter(31, "PreventScrolling", false);
                builder.AddComponentParameter(32, "HideAttribution", true);
                builder.AddComponentParameter(33, "AriaLabel", Picture.AriaLabel);
                builder.AddComponentParameter(34, "Style", CanvasStyle);
                // Every node is drawn by RenderNode instead of the canvas's default node look.
                builder.AddAttribute(35, "NodeTemplate", (RenderFragment<BlowNode>)(node => nodeBuilder => RenderNode(nodeBuilder, node)));
                // Keying by layoutKey replaces the canvas whenever the layout changes, so
                // FitViewOnInit fits each new layout afresh.
                builder.SetKey(layoutKey);
                // Keeps the instance for FitToPane.
                builder.AddComponentReferenceCapture(81, value => canvas = (BlowCanvas)value);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void RenderNode(RenderTreeBuilder builder, BlowNode node)
        {
            // Only nodes carrying a box are drawn; Build gives every node one.
            if (node.Data is not AppHomePictureBox box)
            {
                return;
            }

            // Eight handles per node, a target and a source on each side, so any line can start or
            // end on any side.
            foreach (var (side, position) in Sides)
            {
                builder.OpenComponent<BlowHandle>(36);
                builder.AddComponentParameter(37, "Id", "t-" + side);
                builder.AddComponentParameter(38, "Type", BlowHandleType.Target);
                builder.AddComponentParameter(39, "Position", position);
                builder.AddComponentParameter(40, "IsConnectable", false);
                builder.AddComponentParameter(41, "Style", HiddenHandleStyle);
                builder.CloseComponent();

                builder.OpenComponent<BlowHandle>(43);
                builder.AddComponentParameter(44, "Id", "s-" + side);
                builder.AddComponentParameter(45, "Type", BlowHandleType.Source);
                builder.AddComponentParameter(46, "Position", position);
                builder.AddComponentParameter(47, "IsConnectable", false);
                builder.AddComponentParameter(48, "Style", HiddenHandleStyle);
                builder.CloseComponent();
            }

            // Boxes start 12 down and transparent, then move into place the first time they come
            // into view; Once keeps them shown afterwards.
            BmotionTarget initial = Bm.To(y: 12d, opacity: 0d);
            BmotionTarget inView = Bm.To(y: 0d, opacity: 1d);

            builder.OpenComponent<Bit.Bmotion.Bmotion>(49);
            builder.AddComponentParameter(50, "Initial", initial);
            builder.AddComponentParameter(51, "WhileInView", inView);
            builder.AddComponentParameter(52, "Once", true);
            builder.AddComponentParameter(53, "Transition", EnterOf(box));
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(boxBuilder => RenderBox(boxBuilder, box)));
            builder.CloseComponent();
        }

        private void RenderBox(RenderTreeBuilder builder, AppHomePictureBox box)
        {
            builder.OpenElement(55, "div");
            // Class names come from Kind and Tone lowercased; a Wall with tone Bad gets ahp-box
            // ahp-wall ahp-bad.
            builder.AddAttribute(56, "class", "ahp-box ahp-" + box.Kind.ToString().ToLowerInvariant() + " ahp-" + box.Tone.ToString().ToLowerInvariant());
            // Text direction is set per box because the canvas is forced to left-to-right.
            builder.AddAttribute(57, "dir", TextDir);
            builder.AddAttribute(58, ScopeAttribute);

            // Only boxes with a step get the looping highlight span.
            if (box.Step is int step)
            {
                BmotionTarget light = Bm.To(opacity: Light);

                builder.OpenComponent<Bit.Bmotion.Bmotion>(59);
                builder.AddComponentParameter(60, "Animate", light);
                builder.AddComponentParameter(61, "Transition", LightOf(step));
                builder.AddAttribute(62, "ChildContent", (RenderFragment)(lightBuilder =>
                {
                    lightBuilder.OpenElement(63, "span");
                    lightBuilder.AddAttribute(82, "class", "ahp-light");
                    lightBuilder.AddAttribute(83, "aria-hidden", "true");
                    lightBuilder.AddAttribute(84, ScopeAttribute);
                    lightBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            // The icon is tinted by tone and shown only when set.
            if (box.Icon != null)
            {
                builder.OpenComponent<BitIcon>(64);
                builder.AddComponentParameter(65, "IconName", box.Icon);
                builder.AddComponentParameter(66, "Color", ColorOf(box.Tone));
                builder.AddComponentParameter(67, "Class", "ahp-icon");
                builder.CloseComponent();
            }

            // Wall boxes show just their title in a wall-name span; other kinds show the title in
            // bold plus the optional text.
            if (box.Kind != AppHomePictureKind.Wall)
            {
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "ahp-words");
                builder.AddAttribute(70, ScopeAttribute);
                builder.OpenElement(71, "strong");
                builder.AddAttribute(72, ScopeAttribute);
                builder.AddContent(73, box.Title);
                builder.CloseElement();
                if (box.Text != null)
                {
                    builder.OpenElement(74, "span");
                    builder.AddAttribute(75, ScopeAttribute);
                    builder.AddContent(76, box.Text);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "ahp-wall-name");
                builder.AddAttribute(79, ScopeAttribute);
                builder.AddContent(80, box.Title);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
