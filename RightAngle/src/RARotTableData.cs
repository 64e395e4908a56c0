using System.Collections.Generic;

namespace RightAngle;
/// <summary>
/// Access to data as it relates to the rotary table. Nothing in the rotary table cares about
/// what the objects inside each bracket are. We start by having user pass in group objects and
/// have the bender pair make lists from the group objects. We query by int bracket because
/// the bender does not track what brackets the row corresponds to necessarily.
/// </summary>
public abstract class RARotTableData
{
	/// <summary>
	/// Set by the table's constructor, giving the data source a link back to the table it feeds.
	/// </summary>
	public RARotTable Table;

	public abstract int Cols { get; }
	public abstract double ColWidth { get; }
	public abstract string ColName(int n);

	public abstract IList<object> Groups { get; }								// What do we group the rows into?
	public abstract object GetData(object row, int col);                        // Get row value for column
	public abstract IList<object> Rows(object group);							// Get rows associated with a group
	public abstract bool SetData(object row, int col, object data);				// Change the model

	/// <summary>
	/// Returning null makes the table fall back to its own number or enum formatting.
	/// </summary>
	public virtual string GetPrintable(object row)								{ return null; }
	/// <summary>
	/// Default range is unbounded, so clamping in the table changes nothing.
	/// </summary>
	public virtual (double, double) GetRange(object row, int col)               { return new (double.MinValue, double.MaxValue); }	
	public virtual IList<object> GetScope(object row, int col)
		{	var e = GetData(row, col);
			List<object> l = new();
			foreach (var v in Enum.GetValues(e.GetType()))
				l.Add(v);
			// Enum members whose names start with an underscore are hidden from the choices.
			l.RemoveIf(a => a.ToString().StartsWith("_"));
			return l;
		}
	public virtual EMeasure GetSemantics(object row)                            { return EMeasure.None;  }
	public virtual bool IsReadOnly(object row, int col)							{ return false; }
}
