/*
 * Declares the delegates, enums and interfaces shared across the Control and Math namespaces.
 * These include event handler signatures for regions, worksheets, evaluation and I/O, and the
 * plugin contracts for file types, custom regions and low-level evaluation. DataFiles picks file
 * plugins by matching the FileTypesHandled entries of IPluginHandleFileTypes against an extension
 * and FileBehavior flags. It then calls IPluginOpenFileTypes.OpenFileType or
 * IPluginSaveFileTypes.SaveFileType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Android.Graphics;
using TalviMex.Manager;

namespace TalviMex.Control
{
	internal delegate void CalculationErrorEventHandler(RegionEvaluable sender, bool isNew);
}

namespace TalviMex.Control
{
	public interface IRegionWithInputData
	{
		bool InputDataVisibility {get;set;}
	}
}

namespace TalviMex.Math
{
	/// <summary>
	/// The handler receives the evaluation Store together with the Entry being debugged.
	/// </summary>
	public delegate void DebugOccuredEventHandler(Store context, Entry entry);
}

namespace TalviMex.Control
{
	public enum DebuggerMode
	{
		BreakOnNextBreakpoint = 0, 
		BreakOnNextEvaluationStep = 1, 
		TerminateExecution = 2
	}

}
namespace TalviMex.Math
{
	public enum WorkingThreadState
	{
		Regular = 0, 
		LimitedResources = 1, 
		AbortRequested = 2
	}
}

namespace TalviMex.Control
{
	/// <summary>
	/// The handler receives the exception together with a position, a Term value and the region
	/// that raised it.
	/// </summary>
	public delegate void ErrorOccuredEventHandler(System.Exception e, int position, Term value, RegionEvaluable sender);
}

namespace TalviMex.Control
{
	public delegate void EvaluateActionEventHandler(RegionEvaluable sender, bool immediate);
}

namespace TalviMex.Control
{
	public delegate void EvaluationEventHandler(string action);
}

namespace TalviMex.Control
{
	public delegate void HistoryChangedDelegate(HistoryManager history);
}

namespace TalviMex.Control
{
	/// <summary>
	/// Reports the worksheet and whether the input or output action succeeded.
	/// </summary>
	public delegate void IOActionCompletedEventHandler(Worksheet sheet, bool success);
}
namespace TalviMex.Control
{
	using TalviMex.Manager;
	
	public interface IPluginCustomRegion : IPlugin, IDisposable
	{
		string TagName { get; }
		
		MenuButton[] GetMenuItems(SessionProfile sessionProfile);
		
		string[] SupportedClipboardFormats { get; }

		/// <summary>
		/// Creates a region for the given session profile.
		/// </summary>
		RegionBase CreateNew(SessionProfile sessionProfile);
	}
}

namespace TalviMex.Control
{
	using System;
	using TalviMex.Manager;
	using System.Collections.Generic;
	using System.IO;
	
	public interface IPluginHandleFileTypes : IPlugin, IDisposable
	{
		/// <summary>
		/// DataFiles reads each FileType's Behavior flags and Extensions; the first extension is
		/// the one it appends when the file name has none.
		/// </summary>
		FileType[] FileTypesHandled { get; }
	}
	
	public interface IPluginOpenFileTypes : IPluginHandleFileTypes, IPlugin, IDisposable
	{
		/// <summary>
		/// Returns false to let DataFiles try the next file type or plugin. The plugin adds the
		/// regions it reads to the list; it must not place them on the worksheet, because
		/// OpenContext does that.
		/// </summary>
		bool OpenFileType(Stream stream, List<RegionBase> regions, FileContext context);
	}
	
}


namespace TalviMex.Math
{
	using System;
	using TalviMex.Manager;

	public interface IPluginLowLevelEvaluation : IPluginHandleEvaluation, IPlugin, IDisposable
	{
		/// <summary>
		/// This method is same as EvaluateExpression, but result is as tokens.
		/// Despite to EvaluateExpression this method must not handle assigment by itself.
		/// In most cases this method is used as follows:
		/// 1) Simplify expression "args[0][0]", save as r 
		/// (this will automaticaly substitute user variables and execute standart functions)
		/// Note that evaluated function must be avaible on evaluation stage. 
		/// Othewise it wont simplify and this method will be invoked with never ending recursion!
		/// 2) Then perform conversion r as needed and returns as result (include Empty term if needed)
		/// </summary>
		bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
	}
	
	public interface IPluginLowLevelEvaluationFast : IPluginHandleEvaluation, IPlugin, IDisposable
	{
		/// <summary>
		/// Returns whether the value was evaluated; the out result is set in either case, as C#
		/// requires.
		/// </summary>
		bool TryEvaluateExpression(Entry value, Store context, out Entry result);
	}

	public delegate void TraceEvaluationData(string message, Store store);

}
namespace TalviMex.Control
{
	public delegate void NeedToDrawCustomLineEventHandler(TalviMex.Manager.PaintEventArgs e, TalviMex.Manager.Pen pen, int x1, int y1, int x2, int y2);
}
namespace TalviMex.Control
{
	/// <summary>
	/// The password is passed by reference, so a handler can supply or change it.
	/// </summary>
	public delegate void AreaCollapseChangedEventHandler(AreaRegion sender, ref string password);
}
namespace TalviMex.Control
{
	public delegate void ButtonAction(MenuButtonArgs args);
}

namespace TalviMex.Control
{
	/// <summary>
	/// Stored as a byte.
	/// </summary>
	public enum ClipboardStatus : byte
	{
		Empty = 0, 
		HasData = 1
	}
}

namespace TalviMex.Control
{
    /// <summary>
    /// Values are combined as bit flags; for example, Open|Update is 5. Code that needs a file type
    /// to support several behaviors tests that all the requested bits are set.
    /// </summary>
    [Flags]
    public enum FileBehavior
    {
        Open = 0x0001,
        Save = 0x0002,
        Update = 0x0004,
        Undefined = 0x0008,
    }
}

namespace TalviMex.Control
{
    public enum CursorType : byte
    {
        Default = 0,
        Arrow = 1,
        Pointer = 2,
        Text = 3,
        Move = 4,
        Moving = 5,
        MovingAdd = 6,
        SizeH = 7,
        SizeV = 8,
        SizeNWSE = 9,
        SizeNESW = 10
    }
}
namespace TalviMex.Control
{
	/// <summary>
	/// The values are powers of two, but the enum is not marked Flags.
	/// </summary>
	public enum ElementPosition
	{
		Top = 1, 
		Right = 2, 
		Left = 4
	}
}

namespace TalviMex.Control
{
	public delegate void PaintEventHandler(RegionBase sender, System.Drawing.Rectangle e);
}


namespace TalviMex.Control
{
	/// <summary>
	/// A handler can set the password through the reference parameter.
	/// </summary>
	public delegate void PasswordRequestEventHandler(Worksheet sender, ref string password);
}
namespace TalviMex.Control
{
	/// <summary>
	/// Passes the current region, a message, progress as current of count, and a running stopwatch;
	/// SaveContext forwards the enumerator's ProgressChanged to the worksheet with this signature
	/// during Async saves.
	/// </summary>
	public delegate void ProgressEventHandler(RegionBase region, string message, int current, int count, Stopwatch watch);
}

namespace TalviMex.Control
{
	public delegate void RegionEvaluationStateEventHandler(RegionEvaluable sender, bool state);
}

namespace TalviMex.Control
{
	public delegate void RegionEventHandler(RegionBase sender);
}


namespace TalviMex.Control
{
	public enum RegionSelectionStatus : byte
	{
		None = 0, 
		Text = 1, 
		Variable = 2, 
		Constant = 3, 
		MathExpression = 4
	}
}

namespace TalviMex.Control
{
	public interface IRegionFormatable
	{
		bool Bold { get; set; }

		bool Italic { get; set; }

		bool Underline { get; set; }
	}
}
namespace TalviMex.Control
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// The regions enumerator may already filter out regions that are not selected or are
	/// protected, so a plugin writes only what it enumerates. Returning false leaves the
	/// worksheet's file name unchanged.
	/// </summary>
	public interface IPluginSaveFileTypes : IPluginHandleFileTypes
	{
		/// <summary>
		/// Save regions to stream. Also Some context data can be altered.
		/// </summary>
		/// <param name="stream">Save as.</param>
		/// <param name="regions">Regions to save.</param>
		/// <param name="context">Context to alter.</param>
		/// <returns>Successfull status.</returns>
		bool SaveFileType(Stream stream, RegionsEnumerator regions, FileContext context);
	}
}
namespace TalviMex.Control
{
	public interface IRegionWithTooltip
	{
		bool TryGetTooltip(out Android.Graphics.Bitmap bmp);
	}
}

namespace TalviMex.Control
{
	public enum SelectionType : byte
	{
		ByRectangle = 0, 
		All = 1, 
		None = 2
	}
}

namespace TalviMex.Control
{
	public delegate void StatusEventHandler(RegionBase region, string message);
}
namespace TalviMex.Control
{
	using System;

	public delegate void TickEventHandler(object sender, EventArgs e);
}

namespace TalviMex.Control
{
	/// <summary>
	/// An out parameter, so every handler must assign cancel.
	/// </summary>
	public delegate void WorksheetCancelEventHandler(WorksheetControl sender, out bool cancel);
}

namespace TalviMex.Control
{
	/// <summary>
	/// Saving is set by SaveContext while a plugin writes and replaced by the earlier status
	/// afterwards.
	/// </summary>
	public enum WorksheetEditStatus : byte
	{
		Editable = 0, 
		ReadOnly = 1, 
		Calculation = 2, 
		Opening = 3, 
		Saving = 4
	}

}
namespace TalviMex.Control
{
    public delegate void WorksheetStatusChangedEventHandler(Worksheet sender, WorksheetStatus status);
}

namespace TalviMex.Control
{
	public enum WorksheetSelectionStatus : byte
	{
		InEdit = 0, 
		Selected = 1, 
		None = 2
	}
}
