/*
 * Abstract per-file tile content: assigning FileName loads that file's details through GetDetails
 * and then rebuilds them through Regenerate. Draw paints the details into a given rectangle.
 */
using System.Windows;
using System.Windows.Media;

namespace RightAngle;
internal abstract class CellDetail
{
    private string mFileName;

    public string FileName
    {
        get => mFileName;
        set
        {
            mFileName = value;
            GetDetails(value);
            Regenerate();
        }
    }

    public abstract void Draw(DrawingContext dc, Rect size);

    protected abstract void GetDetails(string fileName);
    public abstract void Regenerate();
    public bool IsSelected { get; set; }

    public virtual string NextPgm => null;
    public virtual bool IsPgmLocked => false;
}
