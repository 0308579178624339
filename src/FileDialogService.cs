/*
 * Shows the Windows open and save dialogs the bridge uses and returns the chosen full path, or
 * null when the user cancels. Project dialogs start in the projects directory captured at
 * construction, while export dialogs set no starting folder. Saving a project first cleans the
 * suggested name. It then maps the name's extension, current or legacy, to one of the three native
 * extensions. That extension drives the dialog title, the preselected filter and the extension
 * forced onto the file name.
 */
using Microsoft.Win32;

namespace Pelmeno.SiteForge.Services;

public sealed class FileDialogService
{
    private const string FloorPlanExtension = ".sfplan";
    private const string SurveillanceExtension = ".sfsite";
    private const string NetworkExtension = ".sfnet";
    /// <summary>
    /// Legacy extensions are recognised when opening. When saving they are mapped to a native
    /// extension, which replaces them in the suggested name.
    /// </summary>
    private const string LegacyFloorPlanExtension = ".frpsfloor";
    private const string LegacySurveillanceExtension = ".frpssite";
    private const string LegacyNetworkExtension = ".frpsnet";
    private const string LegacyBcmapExtension = ".bcmap";
    private const string LegacyJsonExtension = ".json";
    private readonly string _projectsDirectory;

    public FileDialogService(PortablePaths paths)
    {
        _projectsDirectory = paths.ProjectsDirectory;
    }

    /// <summary>
    /// Offers all current and legacy project types in the first filter. CheckFileExists makes the
    /// dialog refuse a name that does not exist.
    /// </summary>
    public string? OpenProject()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Open SiteForge Project",
            InitialDirectory = _projectsDirectory,
            DefaultDirectory = _projectsDirectory,
            Filter = "All SiteForge Projects (*.sfplan;*.sfsite;*.sfnet;*.frpsfloor;*.frpssite;*.frpsnet;*.bcmap;*.json)|*.sfplan;*.sfsite;*.sfnet;*.frpsfloor;*.frpssite;*.frpsnet;*.bcmap;*.json|SiteForge Floor Plan (*.sfplan)|*.sfplan|SiteForge Surveillance Project (*.sfsite)|*.sfsite|SiteForge Network Project (*.sfnet)|*.sfnet|Legacy Floor Plan (*.frpsfloor)|*.frpsfloor|Legacy Surveillance Project (*.frpssite)|*.frpssite|Legacy Network Project (*.frpsnet;*.bcmap)|*.frpsnet;*.bcmap|Legacy JSON Project (*.json)|*.json|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true counts as a choice, so false and null
        // both give null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// No starting folder is set here, unlike the project dialogs.
    /// </summary>
    public string? OpenSourcePlan()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Import Source Plan",
            Filter = "Supported Source Plans|*.pdf;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff|PDF Documents (*.pdf)|*.pdf|Image Files|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Example: the suggested name 'a\b?c.sfsite' is cut to 'b?c.sfsite' and the '?' becomes '-'.
    /// The extension stays .sfsite, the title names a surveillance project and FilterIndex 2 is
    /// preselected.
    /// </summary>
    public string? SaveProject(string suggestedName)
    {
        string fileName = SanitizeFileName(suggestedName);
        string extension = GetNativeProjectExtension(fileName);

        SaveFileDialog dialog = new()
        {
            Title = GetSaveDialogTitle(extension),
            InitialDirectory = _projectsDirectory,
            DefaultDirectory = _projectsDirectory,
            FileName = EnsureExtension(fileName, extension),
            DefaultExt = extension,
            AddExtension = true,
            Filter = "SiteForge Floor Plan (*.sfplan)|*.sfplan|SiteForge Surveillance Project (*.sfsite)|*.sfsite|SiteForge Network Project (*.sfnet)|*.sfnet",
            FilterIndex = GetFilterIndex(extension),
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SavePng(string suggestedName)
        => SaveExport("Export SiteForge Project as PNG", suggestedName, ".png", "PNG Image (*.png)|*.png");

    public string? SaveSvg(string suggestedName)
        => SaveExport("Export Editable SiteForge Project as SVG", suggestedName, ".svg", "Scalable Vector Graphics (*.svg)|*.svg");

    /// <summary>
    /// Shared by both exports. The suggested name is cleaned and given the fixed extension, which
    /// the single filter matches.
    /// </summary>
    private static string? SaveExport(string title, string suggestedName, string extension, string filter)
    {
        SaveFileDialog dialog = new()
        {
            Title = title,
            FileName = EnsureExtension(SanitizeFileName(suggestedName), extension),
            DefaultExt = extension,
            AddExtension = true,
            Filter = filter,
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Maps a file name's extension, case-insensitively, to a native one. Surveillance and network
    /// extensions and their legacy forms map to their native form, and anything else, including no
    /// extension, falls back to the floor plan extension. Example: 'Old.frpssite' gives .sfsite,
    /// 'Site.bcmap' gives .sfnet and 'x.txt' gives .sfplan.
    /// </summary>
    private static string GetNativeProjectExtension(string fileName)
    {
        string extension = Path.GetExtension(fileName);
        if (string.Equals(extension, SurveillanceExtension, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, LegacySurveillanceExtension, StringComparison.OrdinalIgnoreCase))
        {
            return SurveillanceExtension;
        }

        if (string.Equals(extension, NetworkExtension, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, LegacyNetworkExtension, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, LegacyBcmapExtension, StringComparison.OrdinalIgnoreCase))
        {
            return NetworkExtension;
        }

        return FloorPlanExtension;
    }

    /// <summary>
    /// FilterIndex is 1-based and must follow the order of the SaveProject filter: floor plan 1,
    /// surveillance 2, network 3.
    /// </summary>
    private static int GetFilterIndex(string extension)
    {
        if (string.Equals(extension, SurveillanceExtension, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (string.Equals(extension, NetworkExtension, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 1;
    }

    private static string GetSaveDialogTitle(string extension)
    {
        if (string.Equals(extension, SurveillanceExtension, StringComparison.OrdinalIgnoreCase))
        {
            return "Save SiteForge Surveillance Project";
        }

        if (string.Equals(extension, NetworkExtension, StringComparison.OrdinalIgnoreCase))
        {
            return "Save SiteForge Network Project";
        }

        return "Save SiteForge Floor Plan";
    }

    /// <summary>
    /// Replaces a differing extension rather than appending to it, so 'Old.frpssite' becomes
    /// 'Old.sfsite'; a name with no extension gains one.
    /// </summary>
    private static string EnsureExtension(string fileName, string extension)
    {
        return !string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(fileName, extension)
            : fileName;
    }

    /// <summary>
    /// Keeps only the last path segment, using a default name when the input is blank, then swaps
    /// each character that is invalid in file names for '-'. A blank name therefore yields 'Floor
    /// Plan Project', which SaveProject then extends with .sfplan.
    /// </summary>
    private static string SanitizeFileName(string suggestedName)
    {
        string safe = Path.GetFileName(string.IsNullOrWhiteSpace(suggestedName) ? "Floor Plan Project" : suggestedName);
        char[] invalid = Path.GetInvalidFileNameChars();
        return string.Concat(safe.Select(character => invalid.Contains(character) ? '-' : character));
    }
}
