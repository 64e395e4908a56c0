/*
 * Holds the column layout used to read binary trace files: each TraceData entry gives a column's
 * location, kind, binary data type, Y-reversal flag, and graph/table visibility. The list is
 * loaded once, from a local traceinfo.json if present, otherwise from the embedded resource, and
 * is then shared through All and the singleton It. TraceParser sums the GetTypeSize values to get
 * a row's byte width and looks columns up by location or kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Tracer
{
    // Trace CSV 파일을 Parsing 하기 위한 정보
    internal class TraceInfo
    {
        private static List<TraceData> sAll;
        /// <summary>
        /// Loaded on first access and kept; a local file that deserializes to null falls through to
        /// the embedded copy, and malformed JSON throws from the deserializer.
        /// </summary>
        public static List<TraceData> All {
            get {
                if (sAll == null) {
                    string localFile = Lib.GetLocalFile ("traceinfo.json");
                    if (File.Exists (localFile)) {
                        var json = File.ReadAllText (localFile);
                        var a = JsonSerializer.Deserialize<List<TraceData>>(json);
                        if (a != null)
                            sAll = a;
                    }

                    if (sAll is null) {
                        using var sr = new StreamReader (typeof (TracerElem).Assembly.GetManifestResourceStream ("Tracer.traceinfo.json"));
                        var json = sr.ReadToEnd ();
                        sAll = JsonSerializer.Deserialize<List<TraceData>> (json);
                    }
                }
                return sAll;
            }
        }

        /// <summary>
        /// sIt is still null when this initializer runs, so It is set to a new instance once, when
        /// the type is initialized.
        /// </summary>
        public static TraceInfo It = sIt ?? (sIt = new TraceInfo());
        private static TraceInfo sIt;

        // Trace 결과 파일의 Column 번호를 지정해 읽어올 데이터를 리턴
        public TraceData this[int location] => All.First(a => a.Location == location);

        // ETKind 에 해당하는 Column 데이터를 찾아서 리턴
        public TraceData this[ETKind kind] => All.First(a => a.Kind == kind);
    }

    // 최소한의 기본 생성자는 필요하므로 걸려있음.
    internal class TraceData
    {
        private int mLocation;
        private ETKind mKind;
        private ETDataType mDataType;
        private bool mIsReversed;
        private bool mIsVisibleInGraph;
        private bool mIsVisibleInTable;

        public int Location { get => mLocation; set => mLocation = value; }
        public ETKind Kind { get => mKind; set => mKind = value; }
        public ETDataType DataType { get => mDataType; set => mDataType = value; }
        public bool IsReversed { get => mIsReversed; set => mIsReversed = value; }
        /// <summary>
        /// True when a column appears in either the graph or the table.
        /// </summary>
        public bool IsVisible => IsVisibleInGraph || IsVisibleInTable;
        public bool IsVisibleInGraph { get => mIsVisibleInGraph; set => mIsVisibleInGraph = value; }
        public bool IsVisibleInTable { get => mIsVisibleInTable; set => mIsVisibleInTable = value; }

        // ETDataType 을 읽은 byte[] 값으로 바꾸려면 몇 바이트로 바꿔야하나 계산
        internal static int GetTypeSize(ETDataType type)
        {
            // Byte widths per column; for example, a row of Real, Int and Byte columns is 4 + 2 +
            // 1 = 7 bytes, and any other type throws.
            return type switch {
                ETDataType.Real => 4,
                ETDataType.Byte => 1,
                ETDataType.Int => 2,
                ETDataType.DInt => 4,
                _ => throw new ArgumentOutOfRangeException(nameof(type)),
            };
        }
    }
}
