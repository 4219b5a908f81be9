/*
 * Holds a row and column position given when it is constructed.
 */
namespace MinoLin;

public class ChangeLog(int row, int col)
{
    public int RecordRowPosition { get; set; } = row;
    public int RecordColPosition { get; set; } = col;
}
