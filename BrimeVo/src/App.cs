/*
 * Builds the add-in's Revit ribbon when the add-in loads. OnStartup creates the main tab, adds one
 * panel per discipline in a fixed order, then creates a second tab and adds the duct and pipe
 * panel to it. Each panel builder follows the same pattern. It creates a panel on a named tab and
 * builds PushButtonData that points Revit at a command class in this assembly by its full type
 * name. It sets tooltips whose long text ends with the version string, which is read once into a
 * static field, and passes the added button to ApplyIcons to load PNGs from a Resources folder
 * beside the assembly. Any exception during the build sequence is caught in OnStartup, shown in a
 * dialog, and reported to Revit as a failed startup.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace BrimeVo
{
    /// <summary>
    /// BrimeVo ribbon. Buttons are grouped into panels by discipline.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Name of the main ribbon tab. Every panel except Duct &amp; Pipe is created on it, and
        /// OnStartup also uses it as the title of its failure dialog.
        /// </summary>
        public const string TabName = "BrimeVo";

        /// <summary>
        /// Separate tab for MEP coordination tools, kept apart from the main
        /// BrimeVo tab.
        /// </summary>
        public const string MepTabName = "BrimeVo - MEP";

        /// <summary>
        /// Assembly version, read at runtime so the ribbon tooltips cannot drift from
        /// the installed build. InformationalVersion carries the semver pre-release
        /// (e.g. 2.13.0-beta.7); the numeric Version is only the fallback.
        /// </summary>
        public static readonly string Version = ReadVersion();

        /// <summary>
        /// Runs once, as the initializer of the static Version field. It returns the informational
        /// version if present, else the numeric version cut to three parts, else "?". Because it
        /// runs inside a static initializer, letting an exception escape would make the App type
        /// itself fail to initialize, so everything is wrapped in the try.
        /// </summary>
        private static string ReadVersion()
        {
            try
            {
                // GetCustomAttribute gives null when the assembly has no such attribute, and the
                // as-cast also gives null for any other type, so both cases reach the check below.
                var attribute = System.Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(),
                    typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                    as System.Reflection.AssemblyInformationalVersionAttribute;
                // A present but empty informational version is treated like a missing one and
                // falls through to the numeric version.
                if (attribute != null && !string.IsNullOrEmpty(attribute.InformationalVersion))
                    return attribute.InformationalVersion;
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch
            {
                // With this value, every LongDescription ends in "BrimeVo v?" instead of a number.
                return "?";
            }
        }

        /// <summary>
        /// Revit calls this once when the add-in loads. Panels are created on each tab in this call
        /// order, and every builder here must run after the CreateTab call for the tab it names.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Each panel builder passes a tab name to CreateRibbonPanel, so the tab has to
                // exist before any of the calls below.
                CreateTab(application, TabName);
                BuildCoordinationPanel(application);
                BuildDatumsPanel(application);
                BuildSheetsPanel(application);
                BuildCeilingsPanel(application);
                BuildFramingPanel(application);
                BuildMasonryPanel(application);
                BuildSidingPanel(application);
                BuildFireproofingPanel(application);
                BuildFieldPanel(application);
                BuildSitePanel(application);
                BuildAboutPanel(application);

                // The second tab is created only after every main-tab panel succeeded. An
                // exception earlier in the try skips straight to the dialog, so this tab is never
                // attempted.
                CreateTab(application, MepTabName);
                BuildMepDuctPanel(application);
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user, and Result.Failed tells Revit the
                // add-in did not start.
                TaskDialog.Show(TabName, "The ribbon failed to load.\n\n" + ex.Message);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Creates a tab by name, tolerating a tab of that name that already exists. Only Revit's
        /// ArgumentException is swallowed; any other exception propagates to the handler in
        /// OnStartup.
        /// </summary>
        private static void CreateTab(UIControlledApplication application, string name)
        {
            try
            {
                application.CreateRibbonTab(name);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Tab already exists — fall through and use the existing tab.
            }
        }


        /// <summary>
        /// The class holds only constants and the version string, so there is nothing to release
        /// and shutdown simply reports success.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// The only panel on the MEP tab. Its three buttons are added in the order they are built.
        /// </summary>
        private static void BuildMepDuctPanel(UIControlledApplication application)
        {
            RibbonPanel panel = application.CreateRibbonPanel(MepTabName, "Duct & Pipe");
            // PushButtonData needs the path of the assembly that holds the command class. All
            // buttons here point back at this same assembly.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The first PushButtonData argument is the internal button name, which must be unique
            // within its panel. The BRIMEVO_MEP_ prefix keeps these names apart from the ones on
            // the main tab.
            var elevationButton = new PushButtonData(
                "BRIMEVO_MEP_DuctElevation",
                "Set Duct\nElevation",
                assemblyPath,
                "BrimeVo.Commands.SetDuctElevationCommand");
            // ToolTip is the short hover text. LongDescription is the extended tooltip text, with
            // the version appended when the ribbon is built.
            elevationButton.ToolTip = "Set selected ducts by bottom, center, or top elevation.";
            elevationButton.LongDescription =
                "Enter one height above each duct's Reference Level, choose Bottom, Center, or Top, " +
                "and BrimeVo adjusts horizontal straight ducts. Connected changes that move unselected " +
                "neighbors are rolled back.\n\nBrimeVo v" + Version;
            // AddItem returns a RibbonItem. The as-cast gives null if it is not a PushButton, and
            // ApplyIcons then returns without doing anything.
            ApplyIcons(panel.AddItem(elevationButton) as PushButton, "DuctElevation32.png", "DuctElevation16.png");

            // The fourth argument must match the command's namespace-qualified class name exactly,
            // because Revit locates the command in the assembly by that string.
            var transitionButton = new PushButtonData(
                "BRIMEVO_MEP_FlatTransition",
                "Flat\nTransition",
                assemblyPath,
                "BrimeVo.Commands.FlattenDuctTransitionCommand");
            transitionButton.ToolTip = "Make the top or bottom face of a rectangular duct transition flat.";
            transitionButton.LongDescription =
                "Works with selected rectangular transition fittings whose family exposes an editable " +
                "OffsetHeight instance parameter. BrimeVo tests the geometry and commits only if the " +
                "requested face is flat and both neighboring duct or bend connections are preserved. " +
                "Other families are reported as unsupported.\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(transitionButton) as PushButton, "FlatTransition32.png", "FlatTransition16.png");

            // Third button on the MEP panel. It follows the same name-prefix rule as the two
            // above.
            var pipeButton = new PushButtonData(
                "BRIMEVO_MEP_FabricationPipe",
                "Fabrication\nto Pipe",
                assemblyPath,
                "BrimeVo.Commands.FabricationPipeTraceCommand");
            pipeButton.ToolTip = "Trace connected fabrication pipework as native Revit Pipe.";
            pipeButton.LongDescription =
                "Pick one host or linked fabrication pipework part. BrimeVo follows its connected run and rebuilds " +
                "round straight parts as native Pipe at the transformed source coordinates. It attempts standard " +
                "fittings through the selected Pipe Type's routing preferences and reports unsupported specialty gaps." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(pipeButton) as PushButton, "FabricationPipe32.png", "FabricationPipe16.png");
        }

        /// <summary>
        /// Coordination tools that reconcile models across link boundaries.
        /// </summary>
        private static void BuildCoordinationPanel(UIControlledApplication application)
        {
            // Built first in OnStartup, so this is the first panel created on the main tab.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Coordination");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var linksButton = new PushButtonData(
                "BRIMEVO_AlignLinks",
                "Align\nLinks",
                assemblyPath,
                "BrimeVo.Commands.AlignLinkedCadCommand");
            // The tooltip text is fixed at build time. Changing the command's behaviour does not
            // update it.
            linksButton.ToolTip = "Move any supported linked file onto another link's placement.";
            linksButton.LongDescription =
                "Choose any RVT, IFC, DWG, or other supported linked instance and a reference link. " +
                "Match insertion origin and rotation, origin only, or visible extents center without " +
                "finding either link in the canvas. Pinned links are restored to their original state." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(linksButton) as PushButton, "AlignLinks32.png", "AlignLinks16.png");
        }

        /// <summary>
        /// Grids and Levels panel: extent adjustment and bubble visibility.
        /// </summary>
        private static void BuildDatumsPanel(UIControlledApplication application)
        {
            // Holds two buttons. Their internal names differ, as the one-panel uniqueness rule
            // requires.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Grids and Levels");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Adjust Extents button; the command class is named by the fourth argument.
            var adjustButton = new PushButtonData(
                "BRIMEVO_AdjustDatumExtents",
                "Adjust\nExtents",
                assemblyPath,
                "BrimeVo.Commands.AdjustDatumExtentsCommand");
            adjustButton.ToolTip = "Adjust the extents of the selected grids or levels.";
            adjustButton.LongDescription =
                "Select any number of grids or levels in a plan, elevation or section view, then move only " +
                "those ends - by clicking a point or by typing a distance. Unlike dragging a datum handle " +
                "in Revit, aligned and locked neighbours are left where they are." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(adjustButton) as PushButton, "AdjustExtents32.png", "AdjustExtents16.png");

            // Bubbles button, added after Adjust Extents, so it sits to the right of it within
            // this panel.
            var bubblesButton = new PushButtonData(
                "BRIMEVO_DatumBubbles",
                "Grid/Level\nBubbles",
                assemblyPath,
                "BrimeVo.Commands.ToggleDatumBubblesCommand");
            bubblesButton.ToolTip = "Show or hide the bubbles on the selected grids or levels, in bulk.";
            bubblesButton.LongDescription =
                "Select any number of grids or levels and set each end's bubble independently - " +
                "show the top ends and hide the bottom ends in one go, instead of ticking one checkbox per " +
                "datum. Bubble visibility is per-view, so only the active view changes." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(bubblesButton) as PushButton, "Bubbles32.png", "Bubbles16.png");
        }

        /// <summary>
        /// Sheets panel: puts views in the same place on every sheet instead of
        /// hand-aligning them one at a time.
        /// </summary>
        private static void BuildSheetsPanel(UIControlledApplication application)
        {
            // A single-button panel; the builder repeats the same create, describe and ApplyIcons
            // sequence.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Sheets");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var matchButton = new PushButtonData(
                "BRIMEVO_MatchSheetPosition",
                "Match\nPosition",
                assemblyPath,
                "BrimeVo.Commands.MatchSheetPositionCommand");
            matchButton.ToolTip = "Put views on sheets in the same place as a reference view on another sheet.";
            matchButton.LongDescription =
                "Open the sheet whose view is already positioned correctly, then pick the sheets to match from a checklist. " +
                "Views already placed get moved; empty sheets get their matching view placed. Alignment is measured by the model, " +
                "so grids land in the same spot on every sheet even when the crop regions differ." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(matchButton) as PushButton, "Sheets32.png", "Sheets16.png");
        }

        /// <summary>
        /// Ceilings panel. Reads an architectural ceiling's actual surface
        /// pattern (ACT grid) and places a line-based family on each grid line,
        /// at that ceiling's own elevation. Ceilings in linked models are picked
        /// up too, so this runs from a coordination container model.
        /// </summary>
        private static void BuildCeilingsPanel(UIControlledApplication application)
        {
            // Single-button panel created on the main tab, after Sheets in OnStartup's order.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Ceilings");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var gridButton = new PushButtonData(
                "BRIMEVO_PlaceCeilingGrid",
                "Ceiling\nGrid",
                assemblyPath,
                "BrimeVo.Commands.PlaceCeilingGridCommand");
            gridButton.ToolTip = "Place a line-based family on every ceiling grid line, including ceilings in linked models.";
            gridButton.LongDescription =
                "Reads the ACT surface pattern off each ceiling and places your grid family on every " +
                "pattern line, at that ceiling's own elevation. Ceilings in linked architectural models " +
                "are picked up too, so this runs from a coordination container. Rerunning replaces only " +
                "the instances this tool placed." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(gridButton) as PushButton, "CeilingGrid32.png", "CeilingGrid16.png");
        }

        /// <summary>
        /// Fireproofing panel. Traceable DirectShape fireproofing around selected
        /// host-model or loaded-link structural members.
        /// </summary>
        private static void BuildFireproofingPanel(UIControlledApplication application)
        {
            // Although defined here, this builder is called after Siding in OnStartup, which sets
            // its creation order.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Fireproofing");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var button = new PushButtonData(
                "BRIMEVO_ModelFireproofing",
                "Model\nFireproofing",
                assemblyPath,
                "BrimeVo.Commands.ModelFireproofingCommand");
            button.ToolTip = "Create 3D fireproofing around host, linked RVT, or linked IFC members.";
            button.LongDescription =
                "Choose the host model or a loaded structural link, filter by member role, section name, " +
                "level, or active view, and create traceable DirectShape fireproofing at the thickness you specify. " +
                "Existing BrimeVo geometry is only replaced after the rebuilt member succeeds." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(button) as PushButton, "Fireproofing32.png", "Fireproofing16.png");
        }

        /// <summary>
        /// Framing panel. Full-height king studs at door openings.
        /// </summary>
        private static void BuildFramingPanel(UIControlledApplication application)
        {
            // Framing panel, called third among the discipline panels after Coordination, Datums,
            // Sheets and Ceilings.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Framing");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var button = new PushButtonData(
                "BRIMEVO_ModelKingStuds",
                "King\nStuds",
                assemblyPath,
                "BrimeVo.Commands.ModelKingStudsCommand");
            button.ToolTip = "Create full-height king studs beside selected host or linked door openings.";
            button.LongDescription =
                "Choose a host or linked door model, tick the door types that really need framing, and create native " +
                "BrimeVo king-stud geometry without a special family. Masonry, concrete, curtain-wall, hatch, stall, " +
                "and access-panel conditions are screened by default, with preview and safe replacement." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(button) as PushButton, "KingStud32.png", "KingStud16.png");
        }

        /// <summary>
        /// Masonry panel. Places a schematic bar grid in walls detected from their
        /// CMU layer; the bars are coordination geometry, not native Rebar.
        /// </summary>
        private static void BuildMasonryPanel(UIControlledApplication application)
        {
            // This builder passes the assembly location inline rather than through a local
            // variable. The value is the same as in the other builders.
            var panel = application.CreateRibbonPanel(TabName, "Masonry");
            var button = new PushButtonData(
                "BRIMEVO_CmuRebar",
                "CMU\nRebar",
                System.Reflection.Assembly.GetExecutingAssembly().Location,
                "BrimeVo.Commands.ModelCmuRebarCommand");
            button.ToolTip = "Model schematic vertical bars in selected CMU walls.";
            button.LongDescription =
                "Pick host or linked walls, choose all detected CMU walls, or check wall types or individual walls in a searchable list. " +
                "Set rebar size, spacing, offsets, centered layout and trims. Bars follow the detected CMU layer center and split at actual wall cutouts for doors, windows and openings. Review CMU detection, preview, and safely replace prior bars. " +
                "These cylinders are coordination geometry, not native Rebar." +
                "\n\nBrimeVo v" + Version;
            // Icon files are looked up by these exact names under Resources. A missing file leaves
            // the button text-only.
            ApplyIcons(panel.AddItem(button) as PushButton, "CmuRebar32.png", "CmuRebar16.png");
        }

        /// <summary>
        /// Siding panel, modeling evenly spaced exterior strips on selected walls.
        /// Kept separate from Masonry because it serves an exterior finish scope.
        /// </summary>
        private static void BuildSidingPanel(UIControlledApplication application)
        {
            // Siding panel, created after Masonry.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Siding");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The "&" is part of the visible button text; the internal name avoids it.
            var button = new PushButtonData(
                "BRIMEVO_BoardBatten",
                "Board &\nBatten",
                assemblyPath,
                "BrimeVo.Commands.ModelBoardBattenCommand");
            button.ToolTip = "Model evenly spaced battens on selected walls.";
            button.LongDescription =
                "Choose straight host-model walls, strip width and projection, center spacing, finish side, and a center-out or edge-based layout. " +
                "Parallel selected walls share one facade-wide grid, including upper/lower and projecting wall segments. " +
                "Battens follow each wall finish face and split around actual door and window openings. " +
                "Preview before creating, and safely replace this tool's prior battens on reruns." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(button) as PushButton, "BoardBatten32.png", "BoardBatten16.png");
        }

        /// <summary>
        /// Field panel for laser-scan station planning around host and linked
        /// models.
        /// </summary>
        private static void BuildFieldPanel(UIControlledApplication application)
        {
            // Field panel; its single button launches the scan-planning command.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Field");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var scanButton = new PushButtonData(
                "BRIMEVO_LaserScanPlan",
                "Scan\nPlan",
                assemblyPath,
                "BrimeVo.Commands.PlanLaserScansCommand");
            scanButton.ToolTip = "Estimate X7 laser-scan stations and sightlines.";
            scanButton.LongDescription =
                "From a floor plan, pick station points or select an area for preliminary suggested positions. " +
                "BrimeVo checks selected host and linked model geometry, redraws a clean translucent coverage footprint after each station, flags weak registration connections, and can export the plan to PDF. " +
                "Run the command again from its generated view to add or remove stations later. Field verification is still required." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(scanButton) as PushButton, "ScanPlan32.png", "ScanPlan16.png");
        }

        /// <summary>
        /// Site panel. Kept beside Field: existing terrain is a coordination
        /// layer separate from scan registration stations.
        /// </summary>
        private static void BuildSitePanel(UIControlledApplication application)
        {
            // Created immediately after Field in OnStartup, so the two panels are adjacent on the
            // tab.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Site");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var terrainButton = new PushButtonData(
                "BRIMEVO_ExistingTerrain",
                "Existing\nTerrain",
                assemblyPath,
                "BrimeVo.Commands.ImportTerrainCommand");
            terrainButton.ToolTip = "Build native Revit terrain from USGS 3DEP or local XYZ points.";
            // The long description mentions two terrain element kinds chosen by Revit version.
            // That choice is made by the command, not here.
            terrainButton.LongDescription =
                "Sample a bounded U.S. site from the free USGS 3DEP bare-earth elevation service, " +
                "or import a local XYZ/CSV point file. Pick a model anchor, review elevations, " +
                "then create a Toposolid in Revit 2024+ or TopographySurface in Revit 2023. " +
                "Revit controls contour display. Elevation data is existing ground context and does not replace survey or propose grading." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(terrainButton) as PushButton, "Terrain32.png", "Terrain16.png");
        }

        /// <summary>
        /// Separate Help panel; About is not buried in the Coordination panel.
        /// </summary>
        private static void BuildAboutPanel(UIControlledApplication application)
        {
            // Created last on the main tab, so Help sits after every discipline panel.
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Help");
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            var aboutButton = new PushButtonData(
                "BRIMEVO_About",
                "About\nBrimeVo",
                assemblyPath,
                "BrimeVo.Commands.AboutBrimeVoCommand");
            // The About button is built like the others and also carries the version in its long
            // description.
            aboutButton.ToolTip = "View BrimeVo version, license, and runtime information.";
            aboutButton.LongDescription =
                "Shows the installed BrimeVo version, Autodesk Revit build, runtime, license, and copyright information. " +
                "Support details can be copied to the clipboard with one click." +
                "\n\nBrimeVo v" + Version;
            ApplyIcons(panel.AddItem(aboutButton) as PushButton, "About32.png", "About16.png");
        }

        /// <summary>
        /// Applies the 32px/16px ribbon icons. Falls back silently to a text-only
        /// button if the icon files are absent rather than failing the whole
        /// ribbon load.
        /// </summary>
        private static void ApplyIcons(PushButton button, string largeFile, string smallFile)
        {
            // Covers the case where AddItem returned something other than a PushButton.
            if (button == null) return;
            // The large and small images are loaded independently, so one missing file does not
            // prevent the other from being applied.
            var large = LoadIcon(largeFile);
            if (large != null) button.LargeImage = large;
            var small = LoadIcon(smallFile);
            // The 16-pixel file goes to Image and the 32-pixel file to LargeImage. An image that
            // fails to load leaves that property unset rather than clearing it.
            if (small != null) button.Image = small;
        }

        /// <summary>
        /// Returns null when the file is missing or when any step throws, so callers only need a
        /// null check.
        /// </summary>
        private static BitmapImage LoadIcon(string fileName)
        {
            try
            {
                // Icons are resolved relative to the loaded DLL, not the working directory. With
                // the assembly in folder F, "About32.png" resolves to F\Resources\About32.png.
                string dll = Assembly.GetExecutingAssembly().Location;
                string dir = Path.GetDirectoryName(dll);
                string path = Path.Combine(dir, "Resources", fileName);
                // A missing file returns null quietly, without going through the exception path.
                if (!File.Exists(path)) return null;

                var image = new BitmapImage();
                // Properties set between BeginInit and EndInit take effect together when EndInit
                // loads the image.
                image.BeginInit();
                // OnLoad reads the whole image into memory during EndInit, so the image no longer
                // depends on the file once loading finishes.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap read-only, which also allows it to be used from
                // threads other than the one that created it.
                image.Freeze();
                return image;
            }
            catch
            {
                // For example, an unreadable or corrupt PNG that throws during EndInit ends up
                // here and yields null, and the button keeps no image.
                return null;
            }
        }
    }
}
