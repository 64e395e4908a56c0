using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Tracer
{
    // 가공 전 CSV 파일을 분석하기 위한 Parser
    internal class TraceParser
    {
        internal static Color[] sColors = new Color[] {
            Color.FromRgb(135, 206, 235), // lightSkyBlue
            Color.FromRgb(255, 160, 122), // lightSalmon
            Color.FromRgb(144, 238, 144), // lightGreen
            Color.FromRgb(255, 215, 0),  // gold
            Color.FromRgb(100, 149, 237), // Cornflower blue
            Color.FromRgb(255, 99, 71), // Tomato
            Color.FromRgb(0, 255, 0), // Lime
            Color.FromRgb(255, 255, 0), // Yellow
            Color.FromRgb(220, 220, 220), // gainsboro
            Color.FromRgb(218, 112, 214), // orchird
            Color.FromRgb(60, 179, 113), // mediumSeaGreen
            Color.FromRgb(30, 144, 255), // DodgerBlue
        };

        private byte[] mData;
        private readonly string mFileName;

        private readonly TraceInfo mTraceInfo = TraceInfo.It;

        // 파일 경로명
        public TraceParser(string fileName) => mFileName = fileName;

        /// <summary>
        /// Column n of the file becomes series n, with the row index as X. Only visible columns are
        /// plotted, but the special signals are kept whatever their visibility.
        /// </summary>
        public Trace Process()
        {
            // CSV 파일의 데이터 읽기 및 화면에 표시할 데이터로 가공
            mData = File.ReadAllBytes(mFileName);

            var tr = new Trace();

            // TraceInfo.All 리스트에서 읽어온 만큼 CSV 파일에 존재
            // 데이터타입에 따라 읽는 바이트 수 다르게 읽기
            var data = GetData(TraceInfo.All);

            // CSV 파일의 가로 한줄 읽기
            var len = data.First().Count;
            // CSV 파일의 총 줄수
            var count = data.Count;

            // 읽어온 정보에 따라 CSV 파일의 Column 만큼 반복
            for (int n = 0; n < len; n++) {
                var points = new List<Point>();

                // 읽은 CSV 데이터 파일로 Point 리스트 생성
                for (int i = 0; i < count; i++) {
                    points.Add(new Point((double)i, System.Convert.ToDouble(data[i][n])));
                }

                // The indexer throws if no entry has Location n, so locations must run without
                // gaps from 0.
                if (mTraceInfo[n].IsVisible) {
                    // IsReverse 속성이 true 면 Y 축 Reverse 를 위한 Matrix 생성
                    var mat = mTraceInfo[n].IsReversed ? new Matrix(1, 0, 0, -1, 0, 0) : Matrix.Identity;

                    // IsVisibleInGraph 경우에만 기본 색상 지정
                    Color color = Colors.Transparent;
                    if (mTraceInfo[n].IsVisibleInGraph)
                        color = sColors[n % sColors.Length];

                    // Matrix 행렬의 Transform 적용을 위해 Point 리스트별로 처리
                    var transformPoints = points.Select(a => a * mat).ToList();

                    // Trace 에 Series 추가
                    tr.Add(transformPoints, mTraceInfo[n].Kind.ToString(), color);
                }

                // 시간값, 프레스 상태, 프로그램 상태, DIP 신호, DOP 신호, Y 전원 상태 신호는 별도로 저장
                if (n == mTraceInfo[ETKind.Time].Location)
                    tr.Time = points;
                else if (n == mTraceInfo[ETKind.PressState].Location)
                    tr.PressState = points;
                else if (n == mTraceInfo[ETKind.ProgramState].Location)
                    tr.ProgramState = points;
                else if (n == mTraceInfo[ETKind.DIP].Location)
                    tr.DIP = points;
                else if (n == mTraceInfo[ETKind.DOP].Location)
                    tr.DOP = points;
                else if (n == mTraceInfo[ETKind.YPowerState].Location)
                    tr.YPowerState = points;
            }
            return tr;
        }

        // 검증용 프로그램을 통해 읽은 바이너리 CSV 파일을 그대로 CSV파일로 저장
        public void SaveCSVFile(List<TraceData> info, string fileName)
        {
            var data = GetData(info);

            StringBuilder sb = new StringBuilder();
            data.ForEach(a => sb.AppendLine(string.Join(",", a.Select(b => b.ToString()))));
            File.WriteAllText(fileName, sb.ToString());
        }
        // 바이너리 CSV 파일을 읽어 주어진 필드 리스트에 맞게 데이터 읽어오기.
        private List<List<double>> GetData(List<TraceData> input)
        {
            var list = input.OrderBy(a => a.Location).ToList();

            // CSV 파일은 가로 한줄에 저장된 데이터 크기 계산
            var offsetSize = list.Sum(a => TraceData.GetTypeSize(a.DataType));

            // 파일  전체크기를 가로 한줄의 크기로 나누어 CSV 파일의 줄수 계산
            var count = mData.Length / offsetSize;

            // CSV 파일의 줄수 만큼의 리스트 생성
            var data = new List<List<double>>(count);

            // CSV 파일의 줄 수만큼 반복 작업.
            for (int i = 0; i < count; i++) {
                // 한줄 읽어온 List<double> 생성
                var col = new List<double>(list.Count);

                // 한줄에 인자로 주어진 필드의 개수만큼 반복.
                for (int index = 0, type2start = 0; index < list.Count; index++) {
                    type2start += TraceData.GetTypeSize(list[index].DataType);
                    // end is one past the field's last byte in row i.
                    int end = type2start + offsetSize * i;

                    switch (list[index].DataType) {
                    case ETDataType.Byte:
                        col.Add(mData[end - 1]);
                        break;
                    case ETDataType.Int:
                        // Int is read unsigned, so values run from 0 to 65535.
                        col.Add((double)BitConverter.ToUInt16(new byte[] { mData[end - 1], mData[end - 2] }, 0));
                        break;
                    case ETDataType.Real:
                        col.Add(BitConverter.ToSingle(new byte[] { mData[end - 1], mData[end - 2], mData[end - 3], mData[end - 4] }, 0));
                        break;
                    case ETDataType.DInt:
                        col.Add(BitConverter.ToUInt32(new byte[] { mData[end - 1], mData[end - 2], mData[end - 3], mData[end - 4] }, 0));
                        break;
                    }
                }
                // 데이터 리스트에 해당 행을 추가
                data.Add(col);
            }

            return data;
        }
    }
}
