/*
 * Stores a sparse matrix as a list of (row, column, value) triples. It provides products with the
 * matrix and with its transpose, and the column sums of squared entries. Adding an entry costs
 * only an append, while each product scans every entry once.
 */
namespace NorroRia.Pattern;

/// <summary>疎行列（COO 形式）。</summary>
public sealed class SparseMatrix
{
    public int RowCount { get; }
    public int ColCount { get; }

    private readonly List<(int Row, int Col, double Value)> _entries = new();

    public SparseMatrix(int rowCount, int colCount)
    {
        RowCount = rowCount;
        ColCount = colCount;
    }

    public void Add(int row, int col, double value)
    {
        // Indices are not checked here. An out-of-range index throws only later, during a
        // multiply.
        _entries.Add((row, col, value));
    }

    /// <summary>A·x</summary>
    public double[] Multiply(double[] x)
    {
        var result = new double[RowCount];
        // Repeated (row, col) entries are summed by the accumulation, so they act as one entry
        // holding their total.
        foreach (var (row, col, value) in _entries)
            result[row] += value * x[col];
        return result;
    }

    /// <summary>Aᵀ·x</summary>
    public double[] TransposeMultiply(double[] x)
    {
        var result = new double[ColCount];
        foreach (var (row, col, value) in _entries)
            result[col] += value * x[row];
        return result;
    }

    /// <summary>正規方程式 AᵀA の対角要素</summary>
    public double[] NormalEquationsDiagonal()
    {
        var diag = new double[ColCount];
        // Each entry adds its squared value to its column's total.
        foreach (var (_, col, value) in _entries)
            diag[col] += value * value;
        return diag;
    }
}
