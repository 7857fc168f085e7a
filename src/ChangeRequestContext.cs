using System.Drawing;

namespace TalviMex.Control
{
	/// <summary>
	/// Represents context change of worksheet content and allows to decide to calculate or not something changed at this time in worksheet
	/// </summary>
	public abstract class ChangeRequestContext
	{
		///<summary>
		/// Region that has changed
		///</summary>
		protected RegionBase SourceRegion { get; private set; }

		///<summary>
		/// Indicates that calculation has to be performed
		///</summary>
		protected bool EvaluationRequested { get; private set; }

		protected bool SortingRequested { get; private set; }

		///<summary>
		/// Location of found region that corresponds to earliest calculation event
		///</summary>
		protected Point SourceLocation { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ChangeRequestContext()
		{
			ResetUpdates();
		}

		/// <summary>
		/// Copies status of another context
		/// </summary>
		/// <remarks>
		/// Can be used to save changes between transactions
		/// </remarks>
		public void CopyStatus(ChangeRequestContext ctx)
		{
			// Another request replaces this one only if none is pending, or if the current
			// location is at or after the other request's location.
			if (ctx.EvaluationRequested)
				if (!EvaluationRequested || CompareLocations(ctx.SourceLocation, SourceLocation))
				{
					EvaluationRequested = ctx.EvaluationRequested;
					SourceRegion = ctx.SourceRegion;
					SourceLocation = ctx.SourceLocation;
				}
		}

		///<summary>
		/// Compare's two possible calulation locations
		///</summary>
		protected bool CompareLocations(Point minLocation, Point maxLocation)
		{
			// True when maxLocation does not come before minLocation in reading order, by row
			// first and then by column.
			return maxLocation.Y > minLocation.Y ||
				maxLocation.Y == minLocation.Y && !(maxLocation.X < minLocation.X);
		}

		protected void MakeUpdate(RegionBase region, Point location, bool evaluationSupported, bool evaluationRequired, bool sortingRequired)
		{
			// A moved region also needs re-sorting.
			bool moved = region.Location != location;
			if (sortingRequired || moved)
				SortingRequested = true;
			
			// The earlier of the old and new positions is kept, so evaluation starts before any
			// affected region.
			if (CompareLocations(region.Location, location))
					location = region.Location;

			if (SourceRegion == null || CompareLocations(location, SourceLocation))
			{
				SourceRegion = region;
				SourceLocation = location;
			}
			// Evaluation is requested only when auto-evaluation is on and the region can actually
			// be evaluated.
			if (evaluationSupported)
				if (evaluationRequired || moved)
					if (!EvaluationRequested && region is RegionEvaluable && ((RegionEvaluable)region).CheckEvaluability())
						EvaluationRequested = true;
		}

		protected void ResetUpdates()
		{
			SourceRegion = null;
			SourceLocation = Point.Empty;
			EvaluationRequested = false;
			SortingRequested = false;
		}
	}
}
