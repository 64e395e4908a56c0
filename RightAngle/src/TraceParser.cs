/*
 * Decodes a binary trace file, a run of fixed-size sample records, and turns each field into a
 * polyline over the sample index. GetData splits the bytes using the field layout from TraceInfo.
 * Process builds one Pline per field, adds the visible ones to a Trace with palette colors, and
 * keeps the time, press, program and I/O state columns for later lookup. Process must run before
 * SaveCSVFile, because both decode the bytes that Process stores in mData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using Flux.API;
using static RightAngle.StringResources;

namespace RightAngle
{
	class TraceParser
	{
		byte[] mData;
		readonly string mFileName;
		readonly TraceInfo mTraceInfo = TraceInfo.It;

		public TraceParser(string fileName)
		{
			mFileName = fileName;
		}

		public Trace Process()
		{
			mData = File.ReadAllBytes(mFileName);

			var trace = new Trace();
			var pList = GetData(TraceInfo.All);
			// pList holds one list per sample, so n is the number of fields and m the number of
			// samples. First throws if the file holds less than one whole record.
			int n = pList.First().Count;
			int m = pList.Count;
			for (int j = 0; j < n; j++)
			{
				var pline = new Pline();
				for (int i = 0; i < m; i++)
				{
					pline.Add(new Point2(i, Convert.ToDouble(pList[i][j])));
				}

				// mTraceInfo[j] finds the field whose Location equals j. Table-only fields get a
				// transparent color. Hidden fields are not added but can still be kept as state
				// columns below.
				if (mTraceInfo[j].IsVisible)
				{
					var matrix = mTraceInfo[j].IsReversed ? Matrix2.VMirror : Matrix2.Identity;
					var color = Flux.API.Color32.Transparent;
					if (mTraceInfo[j].IsVisibleInGraph)
						color = sColors[j % sColors.Length];

					trace.Add(pline.Xform(matrix), X(mTraceInfo[j].Kind), color);
				}

				if (j == mTraceInfo[ETKind.Time].Location) trace.Time = pline;
				else if (j == mTraceInfo[ETKind.PressState].Location) trace.PressState = pline;
				else if (j == mTraceInfo[ETKind.ProgramState].Location) trace.ProgramState = pline;
				else if (j == mTraceInfo[ETKind.DIP].Location) trace.DIP = pline;
				else if (j == mTraceInfo[ETKind.DOP].Location) trace.DOP = pline;
				else if (j == mTraceInfo[ETKind.Status].Location) trace.Status = pline;
			}

			return trace;
		}

		public void SaveCSVFile(List<TraceData> info, string fileName)
		{
			var pList = GetData(info);
			var sb = new StringBuilder();
			// Writes one CSV line per sample, with fields in ascending Location order.
			pList.ForEach(a => sb.AppendLine(string.Join(",", a.Select(b => b.ToS()))));
			File.WriteAllText(fileName, sb.ToString());
		}

		/// <summary>
		/// Indexed by field position modulo its 12 entries; TraceView also uses it for title colors
		/// and the time line.
		/// </summary>
		internal static Flux.API.Color32[] sColors = new[] {
													new Flux.API.Color32(135,206,235), // Sky blue
													new Flux.API.Color32(255,160,122), // Light salmon
													new Flux.API.Color32(144,238,144), // Light green
													new Flux.API.Color32(255,215,0), // Gold
													new Flux.API.Color32(100,149,237), // Cornflower blue
													new Flux.API.Color32(255,99,71), // Tomato
													new Flux.API.Color32(0,255,0), // Lime
													new Flux.API.Color32(255,255,0), // Yellow
													new Flux.API.Color32(220,220,220), // Gainsboro
													new Flux.API.Color32(218,112,214), // Orchid
													new Flux.API.Color32(60,179,113),  // Medium sea green
													new Flux.API.Color32(30,144,255) // Dodger blue
												};

		List<List<double>> GetData(List<TraceData> input)
		{
			// Fields are laid out in ascending Location order. The integer division ignores any
			// bytes after the last whole record.
			var iSorted = input.OrderBy(a => a.Location).ToList();
			int ElemSize = iSorted.Sum(a => TraceData.GetTypeSize(a.DataType));
			int Groups = mData.Length / ElemSize;
			var output = new List<List<double>>(Groups);

			for (int g = 0; g < Groups; g++)
			{
				var list = new List<double>(iSorted.Count);
				for (int i = 0, s = 0; i < iSorted.Count; i++)
				{
					// s is the end offset of field i within a record. Each field's bytes are read
					// backwards from n-1, so its first byte in the file becomes the last array
					// element. Example with Real, Byte, Int (record size 7) and sample g=1: the
					// Real uses bytes 10,9,8,7, the Byte uses byte 11, and the Int uses bytes
					// 13,12.
					s += TraceData.GetTypeSize(iSorted[i].DataType);
					int n = s + ElemSize * g;
					switch (iSorted[i].DataType)
					{
						case ETDataType.Byte: list.Add((double)mData[n - 1]); break;
						case ETDataType.Int: list.Add((double)BitConverter.ToUInt16(new Byte[] { mData[n - 1], mData[n - 2] }, 0)); break;
						case ETDataType.Real: list.Add((double)BitConverter.ToSingle(new Byte[] { mData[n - 1], mData[n - 2], mData[n - 3], mData[n - 4] }, 0)); break;
						case ETDataType.DInt: list.Add((double)BitConverter.ToUInt32(new Byte[] { mData[n - 1], mData[n - 2], mData[n - 3], mData[n - 4] }, 0)); break;
					}
				}
				output.Add(list);
			}

			return output;
		}
	}

}
