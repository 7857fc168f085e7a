/*
 * Holds the result shown for a math region as a numeric TNumber, a symbolic MItem or a ready Term
 * array, and turns it into display terms on demand. Terms converts the held answer with the
 * formatting settings and caches the array. The setting setters, Clear and any Update that
 * replaces the answer set isChanged, so the next read rebuilds the array. Matrix answers larger
 * than the allowed size are cut to their top-left block before conversion, and the full and cut
 * sizes are reported through MatrixSizeOriginal and MatrixSizeAuto.
 */
namespace TalviMex.Control
{
using System;
using System.Drawing;
using System.Linq;

using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

public class MathAnswer
{
    #region Fields
    int decimalPlaces;
    bool significantDigitsMode;
    MidpointRounding rounding;
    int exponentialThreshold;
    FractionsType fractionType;
    bool trailingZeros;
    /// <summary>
    /// Each Update overload clears the other kinds, so at most one of these three is set.
    /// termsAnswer also serves as the cached output for the other two.
    /// </summary>
    TNumber numAnswer;
    MItem symAnswer;
    Term[] termsAnswer;
    Rectangle clipMatrix;
    Size matrixSizeAuto;
    /// <summary>
    /// True when termsAnswer is stale. The constructors start it false, and Terms resets it after a
    /// rebuild.
    /// </summary>
    bool isChanged;
    private SessionProfile sessionProfile;
    #endregion
    #region Properties
    public Size MatrixSizeOriginal { get; set; }
    public Size MatrixSizeAuto
    {
        get { return matrixSizeAuto; }
        set
        {
            if (matrixSizeAuto == value)
                return;

            matrixSizeAuto = value;

            // A new size forces a rebuild only while a numeric or symbolic answer exists; a
            // terms-only answer has nothing to recut.
            if (numAnswer != null || symAnswer != null)
                MarkChanged();
        }
    }
    public Rectangle ClipMatrix
    {
        get { return clipMatrix; }
        set
        {
            if (clipMatrix == value)
                return;

            clipMatrix = value;

            if (numAnswer != null || symAnswer != null)
                MarkChanged();
        }
    }

    public Term[] Terms
    {
        get
        {
            // Cached terms are returned until a change is marked.
            if (termsAnswer != null && !isChanged)
                return termsAnswer;

            // A set ClipMatrix size wins. Otherwise MatrixSizeAuto gives the limit, capped at 25,
            // and a zero gives 25. Example: ClipMatrix empty and MatrixSizeAuto 10 wide by 40 high
            // gives maxWidth 10 and maxHeight 25.
            int maxHeight = ClipMatrix.Height > 0 ? ClipMatrix.Height
                : MatrixSizeAuto.Height == 0 ? 25
                : Math.Min(25, MatrixSizeAuto.Height);
            int maxWidth = ClipMatrix.Width > 0 ? ClipMatrix.Width
                : MatrixSizeAuto.Width == 0 ? 25
                : Math.Min(25, MatrixSizeAuto.Width);
            
            // Reset so that a non-matrix answer reports no original size.
            MatrixSizeOriginal = Size.Empty;
            
            if (numAnswer != null)
            {
                BaseEntry be = numAnswer.obj;
                if (numAnswer.obj is TMatrix)
                {
                    TMatrix mat = numAnswer.obj as TMatrix;

                    int height = mat.unit.GetLength(0);
                    int width = mat.unit.GetLength(1);
                    // Example: a matrix with 30 rows and 40 columns and limits of 25 gives a 25 by
                    // 25 copy of the top-left block, MatrixSizeAuto 25 by 25, and
                    // MatrixSizeOriginal 40 wide and 30 high.
                    if (height > maxHeight || width > maxWidth)
                    {
                        int newHeight = Math.Min(height, maxHeight);
                        int newWidth = Math.Min(width, maxWidth);
                        TNumber[,] newUnit = new TNumber [newHeight, newWidth];
                        for (int i = 0; i < newHeight; i++)
                            for (int j = 0; j < newWidth; j++)
                                newUnit[i, j] = mat.unit[i, j];
                        
                        be = new TMatrix(newUnit);
                        // Setting MatrixSizeAuto here marks a change, but isChanged is cleared
                        // again at the end of this getter.
                        MatrixSizeAuto = new Size(newWidth, newHeight);
                    }
                    MatrixSizeOriginal = new Size(width, height);
                }

                // A value of -1 for DecimalPlaces or ExponentialThreshold falls back to the
                // session's setting at conversion time.
                termsAnswer = be.ToTerms(DecimalPlaces != -1 ? DecimalPlaces
                                            : sessionProfile.DecimalPlaces,
                    ExponentialThreshold != -1 ? ExponentialThreshold
                                            : sessionProfile.ExponentialThreshold,
                    FractionType, TrailingZeros, SignificantDigitsMode, Rounding);
            }
            else if (symAnswer != null)
            {
                MItem symAns = symAnswer;
                // A symbolic matrix is a Mat function whose last two items are its height and
                // width, with the elements stored row by row before them.
                if (symAnswer.Type == TermType.Function && symAnswer.Text == Functions.Mat && symAnswer.ArgsCount > 2)
                {
                    // Any exception while reading the size or copying items leaves symAns as the
                    // untrimmed answer. MatrixSizeOriginal stays empty if the exception comes
                    // before the size is stored.
                    try
                    {
                        int height = (int) symAnswer.Items[symAnswer.Items.Length - 2].ToDouble();
                        int width = (int) symAnswer.Items[symAnswer.Items.Length - 1].ToDouble();

                        if (height > maxHeight || width > maxWidth)
                        {
                            int newHeight = Math.Min(height, maxHeight);
                            int newWidth = Math.Min(width, maxWidth);
                            // Example: a 3 by 4 matrix cut to 2 by 2 keeps source items 0, 1, 4
                            // and 5, then appends 2 and 2 as its size.
                            MItem[] newItems = new MItem [newHeight*newWidth+2];
                            for (int i = 0; i < newHeight; i++)
                                for (int j = 0; j < newWidth; j++)
                                    newItems[i * newWidth + j] = MItem.Create(symAnswer.Items[i * width + j]);
                            newItems[newItems.Length - 2] = new MItem(newHeight);
                            newItems[newItems.Length - 1] = new MItem(newWidth);

                            symAns = new MItem(newItems, symAnswer.Text, symAnswer.Type, symAnswer.Origin, symAnswer.Negative, symAnswer.Inverse, true);
                            MatrixSizeAuto = new Size(newWidth, newHeight);
                        }
                        MatrixSizeOriginal = new Size(width, height);
                    }
                    catch
                    {
                    }
                }
                termsAnswer = symAns.ToTerms();
            }

            // Every path, including a terms-only answer, gets the parenthesis check before the
            // cache is marked current.
            if (termsAnswer != null)
                MathRegion.CheckForMissingParenthesis(ref termsAnswer);

            isChanged = false;
            return termsAnswer;
        }
    }
    public int DecimalPlaces
    {
        get { return decimalPlaces; }
        set
        {
            if (decimalPlaces == value)
                return;

            decimalPlaces = value;

            MarkChanged();
        }
    }
    public bool SignificantDigitsMode
    {
        get { return significantDigitsMode; }
        set
        {
            if (significantDigitsMode == value)
                return;

            significantDigitsMode = value;

            MarkChanged();
        }
    }
    public MidpointRounding Rounding
    {
        get { return rounding; }
        set
        {
            if (rounding == value)
                return;

            rounding = value;

            MarkChanged();
        }
    }
    public int ExponentialThreshold
    {
        get { return exponentialThreshold; }
        set
        {
            if (exponentialThreshold == value)
                return;

            exponentialThreshold = value;

            MarkChanged();
        }
    }
    public FractionsType FractionType
    {
        get { return fractionType; }
        set
        {
            if (fractionType == value)
                return;

            fractionType = value;

            MarkChanged();
        }
    }
    public bool TrailingZeros
    {
        get { return trailingZeros; }
        set
        {
            if (trailingZeros == value)
                return;

            trailingZeros = value;

            MarkChanged();
        }
    }
    /// <summary>
    /// Only null answers of all three kinds count as empty; an empty Term array does not.
    /// </summary>
    public bool IsEmpty { get { return numAnswer == null && symAnswer == null && termsAnswer == null; } }
    #endregion
    #region Constructors
    public MathAnswer(SessionProfile sessionProfile)
    {
        this.sessionProfile = sessionProfile;
        // Settings start from the session profile, except the fraction type, which comes from
        // GlobalProfile.
        decimalPlaces = sessionProfile.DecimalPlaces;
        significantDigitsMode = sessionProfile.SignificantDigits;
        rounding = sessionProfile.RoundingMode;
        exponentialThreshold = sessionProfile.ExponentialThreshold;
        fractionType = GlobalProfile.FractionsTypeNumeric;
        trailingZeros = sessionProfile.TrailingZeros;

        MatrixSizeOriginal = Size.Empty;
        // With no answer yet, these setters mark no change.
        ClipMatrix = Rectangle.Empty;
        MatrixSizeAuto = Size.Empty;
        isChanged = false;
    }
    public MathAnswer(MathAnswer value)
    {
        sessionProfile = value.sessionProfile;
        decimalPlaces = value.DecimalPlaces;
        significantDigitsMode = value.SignificantDigitsMode;
        rounding = value.Rounding;
        exponentialThreshold = value.ExponentialThreshold;
        fractionType = value.FractionType;
        trailingZeros = value.TrailingZeros;

        MatrixSizeOriginal = value.MatrixSizeOriginal;
        ClipMatrix = value.ClipMatrix;
        MatrixSizeAuto = value.MatrixSizeAuto;
        isChanged = value.isChanged;

        // Only the cached terms are deep-copied, each through the Term copy constructor. The
        // numeric and symbolic answers are not carried over, so the copy cannot rebuild its terms
        // from new settings.
        if (value.termsAnswer != null)
        {
            termsAnswer = new Term[value.termsAnswer.Length];
            for (int i = termsAnswer.Length - 1; i >= 0; i--)
                termsAnswer[i] = new Term(value.termsAnswer[i]);
        }
    }
    #endregion
    #region Methods
    /// <summary>
    /// Setting isChanged makes the next read of Terms rebuild the terms from the numeric or
    /// symbolic answer. An answer that holds only terms keeps them, as they cannot be rebuilt.
    /// </summary>
    void MarkChanged()
    {
        isChanged = true;
    }
    public void Clear()
    {
        numAnswer = null;
        symAnswer = null;
        termsAnswer = null;
        MarkChanged();

        // With both answers already null, these size setters mark nothing further.
        MatrixSizeOriginal = Size.Empty;
        MatrixSizeAuto = Size.Empty;
    }
    public bool Update(TNumber answer)
    {
        // With no pending change, the same answer is ignored and false is returned. When both
        // answers exist and their inner objects differ in type, the comparison is skipped and the
        // answer is replaced.
        if (!isChanged && (answer == null || numAnswer == null || answer.obj.GetType() == numAnswer.obj.GetType()))
            if (answer == numAnswer)
                return false;

        // Clear drops the other kinds and marks the change so that Terms rebuilds.
        Clear();

        numAnswer = answer;

        return true;
    }
    public bool Update(MItem answer)
    {
        // Unlike the numeric overload there is no type check: only a pending change or a different
        // answer by == replaces it.
        if (!isChanged && answer == symAnswer)
            return false;

        Clear();

        symAnswer = answer;

        return true;
    }
    public void Update(Term[] answer)
    {
        // The answer is replaced even when it is the same array, and it is stored as given, not
        // copied.
        Clear();

        termsAnswer = answer;

        if (termsAnswer != null)
            MathRegion.CheckForMissingParenthesis(ref termsAnswer);
    }
    public override string ToString()
    {
        // Numeric comes first, then symbolic, then terms; with none held, the base object's text
        // is returned.
        if (numAnswer != null)
            return numAnswer.ToString();
        if (symAnswer != null)
            return symAnswer.ToString();
        if (termsAnswer != null)
            return TermsConverter.ToString(termsAnswer);

        return base.ToString();
    }
    #endregion
}
}
