using System.Collections.Concurrent;
using System.Text.Json;

namespace Quatezo.App;

/// <summary>
/// One symbol, as outlines a vector brush can fill: path data with
/// stroke width, fill rule and transform matrix, inside a square viewport.
/// </summary>
internal sealed record SymbolData(double Viewport, SymbolPath[] Paths);
/// <summary>
/// Matrix is an array and is compared by reference in record equality, not by its contents.
/// </summary>
internal sealed record SymbolPath(
    string Data, double Stroke, bool EvenOdd, double[] Matrix);
