/*
 * Takes snapshots of a region's state as history steps and writes them back onto a region. The
 * constructor copies the region's location, colours, font height, border and focus flag. Apply
 * restores those values, then calls PrePainter and Invalidate on the region. HistoryStepEvaluable
 * also copies the terms, flags, description settings and the two index pairs of a RegionEvaluable.
 * Its Apply restores these fields and requests evaluation before it hands over to the base Apply.
 * Equals lets two steps be compared field by field.
 */
using System;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>
    /// Holds the display state that every region kind shares. The subclass chains to this
    /// constructor and to Apply.
    /// </summary>
    public class HistoryStepBase
    {
        public Point Location;
        public Color TextColor;
        public Color BackColor;
        public int FontHeight;
        public bool Border;
        public bool Focused;

        public HistoryStepBase(RegionBase region)
        {
            Location = region.Location;
            TextColor = region.TextColor;
            BackColor = region.BackColor;
            FontHeight = region.FontHeight;
            Border = region.Border;
            Focused = region.Focused;
        }

        public virtual void Apply(RegionBase region)
        {
            region.Location = Location;
            region.TextColor = TextColor;
            region.BackColor = BackColor;
            region.FontHeight = FontHeight;
            region.Border = Border;
            region.Focused = Focused;

            // These run only after every field has been written back, so both calls see the fully
            // restored state.
            region.PrePainter();
            region.Invalidate();
        }

        public override bool Equals(object obj)
        {
            HistoryStepBase other = obj as HistoryStepBase;

            if (other == null) return false;

            // Focused is copied and restored but not compared, so two snapshots that differ only
            // in focus count as equal.
            return other.Location == Location &&
                other.TextColor == TextColor &&
                other.BackColor == BackColor &&
                other.FontHeight == FontHeight &&
                other.Border == Border;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }


    /// <summary>
    /// Represents a history step of an evaluable region.
    /// </summary>
    public class HistoryStepEvaluable : HistoryStepBase
    {
        /// <summary>
        /// Each term is a new Term built from the region's term, not the same object held by
        /// reference.
        /// </summary>
        public Term[] Terms;
        public bool Evaluable;
        public OptimizationType Optimization;
       
        /// <summary>
        /// Both index arrays always hold exactly two entries. Only the first two values of the
        /// region's arrays are copied, and Apply gives the region fresh two-element arrays.
        /// </summary>
        public int[] SelectedTermsIndexes;
        public int[] CurrentTermIndexes;

        public bool ShowDescription;
        public ElementPosition DescriptionPosition;

        public HistoryStepEvaluable(RegionEvaluable region)
            : base(region)
        {
            Terms = new Term[region.Terms.Length];
            for (int i = region.Terms.Length - 1; i >= 0; i--)
                Terms[i] = new Term(region.Terms[i]);

            Evaluable = region.Evaluable;
            Optimization = region.Optimization;

            ShowDescription = region.ShowDescription;
            DescriptionPosition = region.DescriptionLocation;

            SelectedTermsIndexes = new int[2];
            for (int i = SelectedTermsIndexes.Length - 1; i >= 0; i--)
                SelectedTermsIndexes[i] = region.SelectedTermsIndexes[i];

            CurrentTermIndexes = new int[2];
            for (int i = CurrentTermIndexes.Length - 1; i >= 0; i--)
                CurrentTermIndexes[i] = region.CurrentTermIndexes[i];
        }

        public override void Apply(RegionBase region)
        {
            // Apply expects a RegionEvaluable. For any other region, re is null and the first
            // assignment through it throws.
            RegionEvaluable re = region as RegionEvaluable;
            // The terms are copied again on the way out, so the region never holds the snapshot's
            // own Term objects and the step can be applied more than once.
            Term[] t = new Term[Terms.Length];
            for (int i = t.Length - 1; i >= 0; i--)
                t[i] = new Term(Terms[i]);
            re.Terms = t;
            re.evaluable = Evaluable;
            re.optimization = Optimization;

            re.showDescription = ShowDescription;
            re.DescriptionPosition = DescriptionPosition;

            re.SelectedTermsIndexes = new int[2];
            for (int i = SelectedTermsIndexes.Length - 1; i >= 0; i--)
                re.SelectedTermsIndexes[i] = SelectedTermsIndexes[i];

            re.CurrentTermIndexes = new int[2];
            for (int i = CurrentTermIndexes.Length - 1; i >= 0; i--)
                re.CurrentTermIndexes[i] = CurrentTermIndexes[i];

            // Evaluation is requested before base.Apply, so the PrePainter and Invalidate calls
            // that finish the restore come after the terms are in place.
            re.RequestEvaluation(false);
            base.Apply(region);
        }

        public override bool Equals(object obj)
        {
            HistoryStepEvaluable other = obj as HistoryStepEvaluable;

            if (other == null) return false;

            // The Terms arrays must be both null or both non-null. The index arrays are not
            // compared, so steps that differ only in selection or cursor position count as equal.
            if (((other.Terms != null) != (Terms != null)) || (other.Evaluable != Evaluable) || (other.Optimization != Optimization) ||
                (other.ShowDescription != ShowDescription) || (other.DescriptionPosition != DescriptionPosition))
                return false;

            if (Terms != null)
            {
                if (other.Terms.Length != Terms.Length)
                    return false;
                
                // The terms are compared pair by pair from the last index down, and the first
                // mismatch returns false.
                for (int i = Terms.Length-1; i >= 0; i--)
                {
                    if (Terms[i] != other.Terms[i])
                        return false;
                }
            }

            // base.Equals casts obj again and compares the shared display fields, so every listed
            // check must pass for true.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
