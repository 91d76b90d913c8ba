/*
 * TSPL-side raster methods shared with the receipt encoder.
 */
namespace Talroria.Edge.Printing.Thermal;

public static class TsplEncoder
{
    /// <summary>A 2-D symbol's module matrix ([x, y], true = dark) drawn at <paramref name="module"/> dots per module.</summary>
    public static MonoBitmap MatrixBitmap(bool[,] m, int module)
    {
        module = Math.Max(1, module);
        int mw = m.GetLength(0), mh = m.GetLength(1);
        var bmp = new MonoBitmap(mw * module, mh * module);
        for (int y = 0; y < mh; y++)
            for (int x = 0; x < mw; x++)
                if (m[x, y]) bmp.FillRect(x * module, y * module, module, module, true);
        return bmp;
    }
}
