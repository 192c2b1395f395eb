namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>A component's footprint inside the canvas grid: the leftmost column and the topmost row (0-based) with the number of columns and rows it spans.</summary>
public readonly record struct CellRect(int X, int Y, int W, int H)
{
	/// <summary>
	/// Exclusive edge: a component at X 2 spanning W 3 covers columns 2 to 4, and Right is 5.
	/// </summary>
	public int Right => X + W;
	public int Bottom => Y + H;
}
