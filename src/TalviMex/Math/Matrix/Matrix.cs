/*
 * Computes the determinant and inverse of a complex square matrix by row reduction. Square checks
 * the shape first. Pivot picks, in column k, the row at or below k with the largest magnitude, and
 * Swap exchanges whole rows. Both methods work on a copy, so the caller's array is left as it was.
 */
using System;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Matrix
{
    /// <summary>
    /// Determinant and inverse of complex square matrices (Gaussian elimination with partial
    /// pivoting).
    /// </summary>
    public static class MatrixMath
    {
        public static Complex Det(Complex[,] a)
        {
            int n = Square(a);
            // Eliminates on a copy so the argument keeps its values.
            var m = (Complex[,])a.Clone();
            Complex det = 1;
            for (int k = 0; k < n; k++)
            {
                int p = Pivot(m, k);
                // A zero best pivot means the column is zero from the diagonal down, so the
                // determinant is exactly zero.
                if (m[p, k] == 0)
                    return 0;
                if (p != k)
                {
                    Swap(m, p, k);
                    // Each row swap flips the sign: for [[0,1],[1,0]], one swap and pivots 1 and 1
                    // give -1.
                    det = -det;
                }
                det *= m[k, k];
                for (int i = k + 1; i < n; i++)
                {
                    var f = m[i, k] / m[k, k];
                    for (int j = k; j < n; j++)
                        m[i, j] -= f * m[k, j];
                }
            }
            return det;
        }

        public static Complex[,] Inverse(Complex[,] a)
        {
            int n = Square(a);
            // Augmented [A | I]: after Gauss-Jordan elimination the right half holds the inverse.
            var m = new Complex[n, 2 * n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    m[i, j] = a[i, j];
                m[i, n + i] = 1;
            }
            // The largest cell magnitude makes the singularity threshold relative: with scale 1e6,
            // any pivot up to 1e-8 counts as zero.
            double scale = 0;
            foreach (var c in a)
                scale = System.Math.Max(scale, c.Magnitude);
            for (int k = 0; k < n; k++)
            {
                int p = Pivot(m, k);
                if (m[p, k].Magnitude <= 1e-14 * scale)
                    throw new GeneralException(Errors.SingularMatrix);
                Swap(m, p, k);
                var d = m[k, k];
                // Scaling the pivot row so its pivot is 1 lets every other row be cleared by
                // subtracting f times it.
                for (int j = 0; j < 2 * n; j++)
                    m[k, j] /= d;
                for (int i = 0; i < n; i++)
                {
                    if (i == k || m[i, k] == 0)
                        continue;
                    var f = m[i, k];
                    for (int j = 0; j < 2 * n; j++)
                        m[i, j] -= f * m[k, j];
                }
            }
            var r = new Complex[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    r[i, j] = m[i, n + j];
            return r;
        }

        static int Square(Complex[,] a)
        {
            if (a.GetLength(0) != a.GetLength(1))
                throw new GeneralException(Errors.NotSquareMatrix);
            return a.GetLength(0);
        }

        static int Pivot(Complex[,] m, int k)
        {
            int p = k;
            for (int i = k + 1; i < m.GetLength(0); i++)
                if (m[i, k].Magnitude > m[p, k].Magnitude)
                    p = i;
            return p;
        }

        static void Swap(Complex[,] m, int a, int b)
        {
            for (int j = 0; j < m.GetLength(1); j++)
            {
                var t = m[a, j];
                m[a, j] = m[b, j];
                m[b, j] = t;
            }
        }
    }
}
