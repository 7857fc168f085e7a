/*
 * Declares shared region types: location correction modes, an editable-text interface, plugin and
 * clipboard contracts, menu button flags and region delegates. OpenContext creates opened regions
 * with CorrectWithCursor.
 */
namespace TalviMex.Control
{
    public enum LocationCorrectionMode
    {
        PreserveOriginal = 1,
        CorrectOriginal = 2,
        CorrectWithCursor = 3
    }
}

namespace TalviMex.Control
{
    public interface IRegionWithEditableText
    {
        bool TryGetPreviousChar(out char letter);

        bool SetPreviousChar(char letter);
    }
}

namespace TalviMex.Control
{
    internal delegate void ValueLanguageChanged(RegionTranslatable sender, bool perform);
}

namespace TalviMex.Control
{
    using System;
    using TalviMex.Manager;

    public interface IPluginRegionDrawing : IPlugin, IDisposable
    {
        /// <summary>
        /// Both methods return bool and take the MathPainter and PaintContext of the current
        /// drawing.
        /// </summary>
        bool PrepareDrawing(Term[] terms, DrawInfo[] finish, MathPainter math, PaintContext e);

        bool ProceedDrawing(DrawMemory[] mem, MathPainter math, PaintContext e);
    }
}

namespace TalviMex.Control
{
    public interface IClipboardManager
    {
        bool ContainsAny { get; }
        /// <summary>
        /// The params array lets a caller test several formats in one call.
        /// </summary>
        bool Contains(params string[] formats);
        object GetData(string format);

        void GetRegions(Worksheet worksheet, int topCorrection);
        void SetRegions(Worksheet worksheet);
    }
}

namespace TalviMex.Control
{
    /// <summary>
    /// The values are bit flags and can be combined.
    /// </summary>
    [System.FlagsAttribute]
    public enum MenuButtonBehavior
    {
        AlwaysEnabled = 0x0001,
        DisableWhenInsideRegion = 0x0002,
        DisableWhenOutsideRegion = 0x0004,
        DisableWhenRegionsSelected = 0x0008,
    }
}

namespace TalviMex.Control
{
    using TalviMex.Manager;

    public delegate RegionBase DragAndDropAction(SessionProfile sessionProfile, string args);
}

namespace TalviMex.Control
{
    using System;

    /// <summary>
    /// The values are bit flags and can be combined; for example, InsertMenu|ContextMenu is 0x22.
    /// </summary>
    [Flags]
    public enum MenuButtonLocation
    {
        Auto = 0x0001,
        InsertMenu = 0x0002,
        CalculationMenu = 0x0004,
        ToolsMenu = 0x0008,

        HelpMenu = 0x0010,
        ContextMenu = 0x0020
    }
}

namespace TalviMex.Control
{
    internal enum MatrixSide
    {
        None = 0,
        Right = 1,
        Bottom = 2,
        /// <summary>
        /// RightBottom equals Right plus Bottom, although the enum is not marked Flags.
        /// </summary>
        RightBottom = 3
    }
}

namespace TalviMex.Control
{
    public delegate bool RegionHandler(RegionsEnumerator regions, int pageIndex, System.Drawing.Point offset);
}
