/*
 * Lazily creates one shared TraceInfo whose indexers search a field list loaded once from the
 * TraceInfo.curl resource. Each TraceData gives a field's Location in a sample, its binary type,
 * whether it is mirrored, and whether the graph or the table shows it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;

namespace RightAngle
{
	class TraceInfo
	{
		static TraceInfo sIt;
		static List<TraceData> sAll;
		public static TraceInfo It => sIt ?? (sIt = new TraceInfo());
		public static List<TraceData> All
		{
			get
			{
				if (sAll == null)
					sAll = Flux.API.Sys.LoadCurl(ResUtils.OpenRead(@"Core\TraceInfo.curl")) as List<TraceData>;
				return sAll;
			}
		}

		/// <summary>
		/// First throws InvalidOperationException when no entry matches, so callers may only ask
		/// for locations and kinds that the resource holds.
		/// </summary>
		public TraceData this[int location] => All.First(a => a.Location == location);
		public TraceData this[ETKind kind] => All.First(a => a.Kind == kind);
	}

	class TraceData
	{
		int mLocation;
		ETKind mKind;
		ETDataType mDataType;
		bool mIsReversed;
		bool mIsVisibleInGraph;
		bool mIsVisibleInTable;

		public int Location
		{
			get => mLocation;
			set => mLocation = value;
		}

		public ETKind Kind
		{
			get => mKind;
			set => mKind = value;
		}

		public ETDataType DataType
		{
			get => mDataType;
			set => mDataType = value;
		}

		public bool IsReversed
		{
			get => mIsReversed;
			set => mIsReversed = value;
		}

		public bool IsVisible => IsVisibleInGraph || IsVisibleInTable;

		public bool IsVisibleInGraph
		{
			get => mIsVisibleInGraph;
			set => mIsVisibleInGraph = value;
		}

		public bool IsVisibleInTable
		{
			get => mIsVisibleInTable;
			set => mIsVisibleInTable = value;
		}
		/// <summary>
		/// Byte widths used to walk a sample record: Real 4, Byte 1, Int 2, DInt 4. Any other type
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		internal static int GetTypeSize(ETDataType type)
		{
			switch (type)
			{
				case ETDataType.Real: return 4;
				case ETDataType.Byte: return 1;
				case ETDataType.Int: return 2;
				case ETDataType.DInt: return 4;
			}
			throw new ArgumentOutOfRangeException(nameof(type));
		}
	}
}
