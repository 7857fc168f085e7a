using System;
using System.Drawing;
using TalviMex.Manager;
using Brush = TalviMex.Manager.Brush;
using Pen = TalviMex.Manager.Pen;
using SolidBrush = TalviMex.Manager.SolidBrush;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// Represents missing region object.
    /// </summary>
    public class MissingRegion : RegionEvaluable
	{
        /// <summary>
        /// Null unless the loader sets Message; evaluation then falls back to the generic error.
        /// </summary>
        private string message;

        /// <summary>
        /// Gets message for missing region.
        /// </summary>
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

		/// <summary>
		/// Brush for fill.
		/// </summary>
		private Brush whiteBrush = new SolidBrush(Color.White);
		/// <summary>
		/// Pen for draw.
		/// </summary>
		private Pen redPen = new Pen(Color.Red);

		/// <summary>
		/// Initializes a new instance of the MissingRegion class.
		/// </summary>
		public MissingRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
            // A single "#" number term gives the placeholder something to show and edit in place
            // of the content that could not be loaded.
            Terms = new Term[] { new Term("#", TermType.Number) };
		}

        /// <summary>
        /// Only the session profile carries over; the copy starts again with the "#" term and no
        /// message.
        /// </summary>
        public override RegionBase Clone()
        {
            return new MissingRegion(SessionProfile);
        }

        /// <summary>
        /// Evaluation never produces a value here; it always reports an error, with the stored
        /// message when there is one and a fixed error code otherwise.
        /// </summary>
        public override void OnEvaluation(Store store)
        {
            if (!string.IsNullOrEmpty(Message))
            {
                ShowError(new Exception(Message), Term.Empty);
            }
            else
            {
                ShowError(new GeneralException(Errors.InvalidHexCharacter), Term.Empty);
            }
        }

        /// <summary>
        /// Occurs spontaneously when painting the region.
        /// </summary>
        /// <param name="e"></param>
        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // fill
            e.Graphics.FillRectangle(whiteBrush, e.ClipRectangle.X, e.ClipRectangle.Y, this.Size.Width - 9, this.Size.Height - 9);
            // draw
            e.Graphics.DrawRectangle(redPen, e.ClipRectangle.X, e.ClipRectangle.Y, this.Size.Width - 9, this.Size.Height - 9);
            // The two diagonals cross the same inset box that was filled and outlined, corner to
            // corner, marking the region as unavailable.
            e.Graphics.DrawLine(redPen, e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle.X + this.Size.Width - 9, e.ClipRectangle.Y + this.Size.Height - 9);
            e.Graphics.DrawLine(redPen, e.ClipRectangle.X + this.Size.Width - 9, e.ClipRectangle.Y, e.ClipRectangle.X, e.ClipRectangle.Y + this.Size.Height - 9);
        }
    }
}
